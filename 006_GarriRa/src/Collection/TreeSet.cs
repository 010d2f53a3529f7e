/*
 * Keeps a set of distinct integers in a list, with a dictionary as its membership index, and sorts
 * the list only when needed. Add and the indexer setter change values and clear the sorted flag.
 * Order-dependent reads (First, the indexer getter, IndexOf, TailSet, CopyTo, enumeration) call
 * DoSort first. Each mutation updates both the list and the dictionary so they hold the same
 * values. Insert and RemoveAt throw because positions come from sort order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriRa.Collection
{
    public class TreeSet : IList<int>
    {
        /// <summary>
        /// Holds every value once; it is in ascending order whenever _sorted is true.
        /// </summary>
        private List<int> _listItems;
        /// <summary>
        /// Only the keys matter, for constant-time membership checks; the stored byte is never
        /// read.
        /// </summary>
        private Dictionary<int, byte> _hash;
        /// <summary>
        /// Starts false; Add and the indexer setter reset it so the next ordered read sorts again.
        /// </summary>
        private bool _sorted;

        public TreeSet(IEnumerable<int> items)
        {
            // The count is used only as the initial capacity of both collections.
            int count = items.Count();
            _listItems = new List<int>(count);
            _hash = new Dictionary<int, byte>(count);
            AddAll(items);
        }

        /// <summary>
        /// Duplicates in the input are kept once, so {3, 1, 3} becomes the list [1, 3].
        /// </summary>
        private void AddAll(IEnumerable<int> items)
        {
            foreach (int item in items)
            {
                if (!_hash.ContainsKey(item))
                {
                    _hash.Add(item, 1);
                    _listItems.Add(item);
                }
            }
            DoSort();
        }

        public TreeSet()
        {
            _listItems = new List<int>();
            _hash = new Dictionary<int, byte>();
        }

        /// <summary>
        /// Returns the smallest value, or 0 for an empty set, so a result of 0 does not show
        /// whether the set is empty.
        /// </summary>
        public int First()
        {
            if (!_sorted) DoSort();
            if (_listItems.Count > 0) return this[0];
            else return 0;
        }

        private void DoSort()
        {
            // Skips the sort when the flag is already set, which makes repeated reads cheap.
            if (!_sorted)
            {
                _listItems.Sort();
                _sorted = true;
            }            
        }

        public TreeSet TailSet(int limit)
        {
            if (!_sorted) DoSort();
            // Builds an independent set of the values at or above the limit; for example, {1, 4,
            // 7} with a limit of 4 gives {4, 7}.
            return new TreeSet(_listItems.Where(x => x >= limit).ToList());
        }

        public int IndexOf(int item)
        {
            // Checking the dictionary first means a missing value returns -1 without sorting.
            if (!_hash.ContainsKey(item)) return -1;
            if (!_sorted) DoSort();
            return _listItems.IndexOf(item);
        }

        public void Insert(int index, int item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public void Add(int item)
        {
            if (!_hash.ContainsKey(item))
            {
                _hash.Add(item, 1);
                _listItems.Add(item);
                _sorted = false;
            }
        }

        public void Clear()
        {
            _hash.Clear();
            _listItems.Clear();
        }

        public bool Contains(int item)
        {
            return _hash.ContainsKey(item);
        }

        public void CopyTo(int[] array, int arrayIndex)
        {
            if (!_sorted) DoSort();
            _listItems.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _listItems.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(int item)
        {
            if (!Contains(item)) return false;
            _hash.Remove(item);
            // Removing an element keeps the rest in order, so the sorted flag is left as it was.
            _listItems.Remove(item);
            return true;
        }

        public IEnumerator<int> GetEnumerator()
        {
            if (!_sorted) DoSort();
            return _listItems.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            if (!_sorted) DoSort();
            return _listItems.GetEnumerator();
        }

        public int this[int index]
        {
            get
            {
                // The list is sorted before this read, so the index refers to the sorted position.
                if (!_sorted) DoSort();
                return _listItems[index];
            }
            set
            {
                // A negative index passes this check and fails at the list indexer instead.
                if (index >= Count) throw new IndexOutOfRangeException();
                int old = _listItems[index];
                // Writing the same value back to its own slot is allowed.
                if (value != old && _hash.ContainsKey(value)) throw new ArgumentException();
                _hash.Remove(old);
                _listItems[index] = value;
                // A value already in the set is rejected above, before the old value is removed and
                // the slot overwritten.
                _hash.Add(value, 1);
                _sorted = false;
            }
        }
    }
}
