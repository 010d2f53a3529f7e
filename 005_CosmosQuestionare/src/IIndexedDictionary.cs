/*
 * Declares a string-keyed, XML-serializable dictionary whose items can also be reached by
 * position, with a factory that builds items from type names. Integer indexing, Insert and
 * RemoveAt work on positions, and the add, remove and lazy-loading events report changes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    public interface IIndexedDictionary<T>
        : IXmlSerializable, IDictionary<string, T> where T : IIndexedDictionaryItem
    {
        IIndexedDictionaryItemFactory<T> Factory { get; }
        /// <summary>
        /// Adds with no explicit key, unlike the IDictionary Add(key, value) overload.
        /// </summary>
        void Add(T value);
        void RemoveAt(int inIndex);
        void Insert(int inIndex, T inValue);
        T this[int inIndex] { get; set; }
        int? IndexForItem(T inItem);
        Guid ResourceId { get; set; }
        bool TiedToResource { get; set; }
        event IndexedDictionaryChangedEventHandler ItemAdded;
        event IndexedDictionaryChangedEventHandler ItemRemoved;
        event EventHandler LazyLoadingStarted;
        event EventHandler LazyLoadingFinished;
    }
}
