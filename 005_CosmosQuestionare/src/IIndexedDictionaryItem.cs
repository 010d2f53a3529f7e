/*
 * Declares the Name, Guid Id and resource link that every indexed-dictionary item carries, and the
 * factory contract for creating items from type names and mapping instances back to them.
 */
using System;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    public interface IIndexedDictionaryItem : IXmlSerializable
    {
        string Name { get; set; }
        Guid Id { get; set; }
        Guid ResourceId { get; set; }
        bool TiedToResource { get; set; }
    }

    public interface IIndexedDictionaryItemFactory<T>
    {
        T CreateInstance(string inTypeName);
        bool CanCreateInstance(string inTypeName);
        string GetTypeName(T inInstance);
    }
}
