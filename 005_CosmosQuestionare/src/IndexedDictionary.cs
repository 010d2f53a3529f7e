/*
 * Keeps two parallel lists, keys and items, that always have the same length. The key at each
 * index belongs to the item at that index. Lookups by key, Id or resource scan the lists in order.
 * Every member that touches the lists first calls EnsureLoaded, so XML held back for lazy loading
 * is parsed on first use. ReadXml chooses between a resource, lazy and direct read. WriteXml
 * writes either the resource id or the items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Cosmos.Questionare
{
    /// <summary>
    /// An ordered list of items that is also a dictionary keyed by each item's Name. In XML it is
    /// a wrapper element whose children are the items, each named by the Factory's type name.
    /// A list that uses lazy loading keeps its XML and reads the items on first use; a list tied
    /// to a resource writes only the resource id and is filled from that resource when read.
    /// </summary>
    [Serializable]
    public class IndexedDictionary<T> : IIndexedDictionary<T>, INotifyPropertyChanged where T : IIndexedDictionaryItem
    {
        /// <summary>
        /// Item and key lists are kept index for index, so every change must update both.
        /// </summary>
        protected List<T> _valuesByIndex = new List<T>();
        private List<string> _keysByIndex = new List<string>();

        /// <summary>
        /// Non-null only while items read lazily are still pending as XML. The fields below hold
        /// the context they must be read under later.
        /// </summary>
        private string _lazyXml;
        private IQuestionare _lazyQuestionare;
        private string _lazyLanguage;
        private int _lazyCompatibilityLevel;
        private bool _lazyHadContext;

        /// <summary>
        /// Events start as empty delegates, so they can be raised without a null check.
        /// </summary>
        public event IndexedDictionaryChangedEventHandler ItemAdded = delegate { };
        public event IndexedDictionaryChangedEventHandler ItemRemoved = delegate { };
        public event EventHandler LazyLoadingStarted = delegate { };
        public event EventHandler LazyLoadingFinished = delegate { };
        public event PropertyChangedEventHandler PropertyChanged;

        public IIndexedDictionaryItemFactory<T> Factory { get; protected set; }

        public Guid ResourceId { get; set; }

        public bool TiedToResource { get; set; }

        protected virtual bool UseLazyLoading
        {
            get { return false; }
        }

        protected virtual bool SupportsLoadingFromResource
        {
            get { return false; }
        }

        protected virtual void LoadFromResource(XmlReader reader)
        {
        }

        protected virtual void AddWhileLoading(T inItem, SerializationContext inContext)
        {
            Add(inItem);
        }

        protected void RaisePropertyChangedEvent(string inPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(inPropertyName));
        }

        protected static string KeyFor(T inItem)
        {
            // An item without a Name is keyed by its Id text.
            return inItem.Name ?? inItem.Id.ToString();
        }

        #region Lists and lookups

        public virtual void Add(T value)
        {
            Add(KeyFor(value), value);
        }

        public virtual void Add(string key, T value)
        {
            EnsureLoaded();
            // Duplicate keys throw, so a key always names exactly one item.
            if (_keysByIndex.Contains(key))
            {
                throw new ArgumentException("An item with the same key has already been added: " + key);
            }
            _keysByIndex.Add(key);
            _valuesByIndex.Add(value);
            ItemAdded(this, new IndexDictionaryChangedArgs(value));
        }

        public virtual void Insert(int inIndex, T inValue)
        {
            EnsureLoaded();
            string key = KeyFor(inValue);
            if (_keysByIndex.Contains(key))
            {
                throw new ArgumentException("An item with the same key has already been added: " + key);
            }
            _keysByIndex.Insert(inIndex, key);
            _valuesByIndex.Insert(inIndex, inValue);
            ItemAdded(this, new IndexDictionaryChangedArgs(inValue));
        }

        public virtual void RemoveAt(int inIndex)
        {
            EnsureLoaded();
            T item = _valuesByIndex[inIndex];
            _keysByIndex.RemoveAt(inIndex);
            _valuesByIndex.RemoveAt(inIndex);
            ItemRemoved(this, new IndexDictionaryChangedArgs(item));
        }

        public virtual bool Remove(string key)
        {
            EnsureLoaded();
            int index = _keysByIndex.IndexOf(key);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Removes only when the stored item under that key equals the given one.
        /// </summary>
        public bool Remove(KeyValuePair<string, T> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public void Add(KeyValuePair<string, T> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            // Pending lazy XML is dropped rather than loaded, so items never read are not loaded
            // only to be removed.
            _lazyXml = null;
            while (_valuesByIndex.Count > 0)
            {
                // Removing from the end raises ItemRemoved once per item, last item first.
                RemoveAt(_valuesByIndex.Count - 1);
            }
        }

        public T this[int inIndex]
        {
            get
            {
                EnsureLoaded();
                return _valuesByIndex[inIndex];
            }
            set
            {
                EnsureLoaded();
                T old = _valuesByIndex[inIndex];
                _valuesByIndex[inIndex] = value;
                // The key follows the new item, and listeners see a removal of the old item then
                // an addition of the new one.
                _keysByIndex[inIndex] = KeyFor(value);
                ItemRemoved(this, new IndexDictionaryChangedArgs(old));
                ItemAdded(this, new IndexDictionaryChangedArgs(value));
            }
        }

        public T this[string key]
        {
            get
            {
                T value;
                if (!TryGetValue(key, out value))
                {
                    throw new KeyNotFoundException(key);
                }
                return value;
            }
            set
            {
                EnsureLoaded();
                int index = _keysByIndex.IndexOf(key);
                if (index < 0)
                {
                    Add(key, value);
                }
                else
                {
                    this[index] = value;
                    // The int setter re-keyed the slot from the item, so the caller's key is
                    // restored and the entry stays under the key it was set by.
                    _keysByIndex[index] = key;
                }
            }
        }

        public int? IndexForItem(T inItem)
        {
            EnsureLoaded();
            int index = _valuesByIndex.IndexOf(inItem);
            if (index < 0)
            {
                return null;
            }
            return index;
        }

        public bool TryGetValue(string key, out T value)
        {
            EnsureLoaded();
            // A null key finds nothing instead of being searched for.
            int index = key == null ? -1 : _keysByIndex.IndexOf(key);
            value = index < 0 ? default(T) : _valuesByIndex[index];
            return index >= 0;
        }

        /// <summary>
        /// Looks an item up by its Id rather than by its key.
        /// </summary>
        public bool TryGetValue(Guid inId, out T value)
        {
            EnsureLoaded();
            int index = _valuesByIndex.FindIndex(v => v.Id == inId);
            value = index < 0 ? default(T) : _valuesByIndex[index];
            return index >= 0;
        }

        /// <summary>
        /// Finds every item tied to the same resource.
        /// </summary>
        public bool TryGetValueByResourceId(Guid inResourceId, out List<T> values)
        {
            EnsureLoaded();
            values = _valuesByIndex.Where(v => v.ResourceId == inResourceId).ToList();
            return values.Count > 0;
        }

        public bool ContainsKey(string key)
        {
            EnsureLoaded();
            return _keysByIndex.Contains(key);
        }

        public bool Contains(KeyValuePair<string, T> item)
        {
            T value;
            return TryGetValue(item.Key, out value) && EqualityComparer<T>.Default.Equals(value, item.Value);
        }

        public ICollection<string> Keys
        {
            get
            {
                EnsureLoaded();
                return _keysByIndex.AsReadOnly();
            }
        }

        /// <summary>
        /// The items in index order.
        /// </summary>
        public ICollection<T> Values
        {
            get
            {
                EnsureLoaded();
                return _valuesByIndex.AsReadOnly();
            }
        }

        public int Count
        {
            get
            {
                EnsureLoaded();
                return _valuesByIndex.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void CopyTo(KeyValuePair<string, T>[] array, int arrayIndex)
        {
            // Pairs are copied in index order; an array with too little room throws when written
            // past its end.
            foreach (KeyValuePair<string, T> pair in this)
            {
                array[arrayIndex++] = pair;
            }
        }

        public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
        {
            // As an iterator, this loads pending items only when enumeration starts.
            EnsureLoaded();
            for (int i = 0; i < _valuesByIndex.Count; i++)
            {
                yield return new KeyValuePair<string, T>(_keysByIndex[i], _valuesByIndex[i]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            SerializationContext context = SerializationContext.GetContext(reader);
            // The read replaces what the list held, such as defaults added by an owner's constructor.
            Clear();

            string resourceId = reader.GetAttribute("ResourceId");
            // A ResourceId is honoured only by types that can load from a resource; otherwise the
            // element is read as an ordinary list.
            if (!string.IsNullOrEmpty(resourceId) && SupportsLoadingFromResource)
            {
                ResourceId = new Guid(resourceId);
                TiedToResource = true;
                LoadFromResource(reader);
                // Skip moves the reader past the whole wrapper element, leaving it where the
                // caller expects.
                reader.Skip();
                return;
            }

            if (UseLazyLoading)
            {
                _lazyHadContext = context != null;
                _lazyQuestionare = context != null ? context.Questionare : null;
                _lazyLanguage = context != null ? context.Language : null;
                // The context's questionnaire, language and compatibility level are saved, because
                // the reader and its context are gone when the items are finally read.
                _lazyCompatibilityLevel = SerializationContext.GetReadWriteCompatibilityLevel(reader);
                // ReadOuterXml keeps the whole element, wrapper included, and moves the reader
                // past it.
                _lazyXml = reader.ReadOuterXml();
                return;
            }

            ReadItems(reader, context);
        }

        /// <summary>
        /// Reads the wrapper element and each child the Factory knows by element name; anything
        /// else is skipped. The reader is left after the wrapper's end tag.
        /// </summary>
        protected void ReadItems(XmlReader reader, SerializationContext inContext)
        {
            // An empty wrapper such as <Items/> has no end tag, so one Read steps past it.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            // None stops the loop at the end of input. Each item's ReadXml must consume its own
            // element, or the loop would meet it again.
            while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
            {
                if (reader.NodeType == XmlNodeType.Element && Factory.CanCreateInstance(reader.LocalName))
                {
                    T item = Factory.CreateInstance(reader.LocalName);
                    item.ReadXml(reader);
                    AddWhileLoading(item, inContext);
                }
                else
                {
                    reader.Skip();
                }
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Reads the items kept back by lazy loading, under the serialization context they were
        /// first met in.
        /// </summary>
        protected void EnsureLoaded()
        {
            // Cleared before reading, so Add calls made during the read see nothing pending and do
            // not recurse, and the XML is parsed at most once.
            if (_lazyXml == null)
            {
                return;
            }
            string xml = _lazyXml;
            _lazyXml = null;
            LazyLoadingStarted(this, EventArgs.Empty);
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            using (SerializationContext context = new SerializationContext(reader, _lazyQuestionare, _lazyCompatibilityLevel) { Language = _lazyLanguage })
            {
                reader.MoveToContent();
                // A context is passed only if the first read had one, so items see what they would
                // have seen when read directly.
                ReadItems(reader, _lazyHadContext ? context : null);
            }
            LazyLoadingFinished(this, EventArgs.Empty);
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            // Pending items are loaded first, because WriteXmlOfItems reads the list directly.
            EnsureLoaded();
            if (TiedToResource && SupportsLoadingFromResource)
            {
                // A list tied to a resource writes only this attribute, and its items are refilled
                // from the resource when it is read again.
                writer.WriteAttributeString("ResourceId", ResourceId.ToString());
                return;
            }
            WriteXmlOfItems(writer);
        }

        /// <summary>
        /// Writes each item as an element named by the Factory, inside the caller's wrapper.
        /// </summary>
        public virtual void WriteXmlOfItems(XmlWriter writer)
        {
            // Uses the list without EnsureLoaded, so a direct caller must make sure lazy items are
            // loaded, as WriteXml does.
            foreach (T item in _valuesByIndex)
            {
                writer.WriteStartElement(Factory.GetTypeName(item));
                item.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
