/*
 * Implements a dictionary of resources keyed by Id on top of a plain list, so entries stay in the
 * order added and every lookup scans the list. Keys are never stored separately: each operation
 * matches a resource by its own Id, so a key passed in must equal that Id. Reading builds a
 * Resource from each Resource child element and adds it, which rejects duplicate ids. Writing
 * emits one element per resource in list order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace Cosmos.Questionare
{
    /// <summary>
    /// The questionnaire's resources keyed by Id, in the order they were added. Each is written as
    /// a Resource element.
    /// </summary>
    public class ResourceManager : IResourceManager
    {
        private readonly List<IResource> _resources = new List<IResource>();

        public void Add(IResource inResource)
        {
            Add(inResource.Id, inResource);
        }

        public void Add(Guid key, IResource value)
        {
            // The duplicate check uses key, but the resource is later found by value.Id, so the
            // two must agree.
            if (ContainsKey(key))
            {
                throw new ArgumentException("A resource with the same Id has already been added: " + key);
            }
            _resources.Add(value);
        }

        public void Add(KeyValuePair<Guid, IResource> item)
        {
            Add(item.Key, item.Value);
        }

        public bool ContainsKey(Guid key)
        {
            return _resources.Exists(r => r.Id == key);
        }

        public bool Contains(KeyValuePair<Guid, IResource> item)
        {
            // A pair is present only when a resource equal to its value is held and the pair's key
            // equals that value's Id.
            return _resources.Contains(item.Value) && item.Value.Id == item.Key;
        }

        public bool Remove(Guid key)
        {
            // Removes every resource with this Id and reports whether any was removed.
            return _resources.RemoveAll(r => r.Id == key) > 0;
        }

        public bool Remove(KeyValuePair<Guid, IResource> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public bool TryGetValue(Guid key, out IResource value)
        {
            value = _resources.Find(r => r.Id == key);
            return value != null;
        }

        public IResource this[Guid key]
        {
            get
            {
                IResource value;
                if (!TryGetValue(key, out value))
                {
                    throw new KeyNotFoundException(key.ToString());
                }
                return value;
            }
            set
            {
                // Setting replaces any resource with that Id and appends the new one, so a
                // replaced entry moves to the end of the order. The new resource is afterwards
                // found by its own Id.
                Remove(key);
                _resources.Add(value);
            }
        }

        public ICollection<Guid> Keys
        {
            // Keys is a new list built on each call, while Values is a read-only view that follows
            // later changes.
            get { return _resources.ConvertAll(r => r.Id); }
        }

        public ICollection<IResource> Values
        {
            get { return _resources.AsReadOnly(); }
        }

        public int Count
        {
            get { return _resources.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Clear()
        {
            _resources.Clear();
        }

        public void CopyTo(KeyValuePair<Guid, IResource>[] array, int arrayIndex)
        {
            foreach (IResource resource in _resources)
            {
                array[arrayIndex++] = new KeyValuePair<Guid, IResource>(resource.Id, resource);
            }
        }

        public IEnumerator<KeyValuePair<Guid, IResource>> GetEnumerator()
        {
            foreach (IResource resource in _resources)
            {
                yield return new KeyValuePair<Guid, IResource>(resource.Id, resource);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // An empty element is consumed here, leaving the reader on the next node. A non-empty
            // one ends with ReadEndElement, so in both cases the reader finishes past this
            // element.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Resource")
                {
                    Resource resource = new Resource();
                    // Resource.ReadXml must leave the reader past the Resource element, because
                    // this loop only advances on other nodes through Skip.
                    resource.ReadXml(reader);
                    Add(resource);
                }
                else
                {
                    reader.Skip();
                }
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (IResource resource in _resources)
            {
                writer.WriteStartElement("Resource");
                resource.WriteXml(writer);
                writer.WriteEndElement();
            }
        }
    }
}
