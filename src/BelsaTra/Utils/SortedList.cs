using System;
using System.Collections;
using System.Collections.Generic;

namespace BelsaTra.Utils
{
    /// <summary>
    /// Plain list kept in the order of its comparer; not thread-safe, so SortedCollectionTs uses it
    /// under its own lock. Without a comparer, items keep their insertion order.
    /// </summary>
    public class SortedList<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        private IComparer<T> comparer;
        private bool sortingInhibited;

        /// <summary>
        /// Setting a comparer re-sorts the items; null leaves them as they are.
        /// </summary>
        public IComparer<T> Comparer
        {
            get => this.comparer;
            set
            {
                this.comparer = value;
                this.Sort();
            }
        }

        /// <summary>
        /// When false, an item that the list already holds (Equals) is not added again.
        /// </summary>
        public bool AllowDuplicates { get; set; } = true;

        /// <summary>
        /// While set, every change throws NotSupportedException.
        /// </summary>
        public bool IsReadOnly { get; set; }

        public int Count => this.items.Count;

        public T this[int index] => this.items[index];

        /// <summary>
        /// Places the item after the items that compare equal to it, or at the end when there is no
        /// comparer or sorting is inhibited. Returns its index, or -1 when it was not added.
        /// </summary>
        public int Add(T item)
        {
            this.CheckWritable();
            if (!this.AllowDuplicates && this.items.Contains(item))
            {
                return -1;
            }

            int index = this.items.Count;
            if (this.comparer != null && !this.sortingInhibited)
            {
                int low = 0;
                while (low < index)
                {
                    int middle = low + (index - low) / 2;
                    if (this.comparer.Compare(this.items[middle], item) <= 0)
                        low = middle + 1;
                    else
                        index = middle;
                }
            }

            this.items.Insert(index, item);
            return index;
        }

        public void AddRange(T[] newItems)
        {
            foreach (var item in newItems)
            {
                this.Add(item);
            }
        }

        /// <summary>
        /// Runs the action with sorting off, so Add appends; sorting is back on afterwards, even
        /// when the action throws.
        /// </summary>
        public void InhibitSorting(Action action)
        {
            var wasInhibited = this.sortingInhibited;
            this.sortingInhibited = true;
            try
            {
                action();
            }
            finally
            {
                this.sortingInhibited = wasInhibited;
            }
        }

        public void Insert(int index, T item)
        {
            this.CheckWritable();
            this.items.Insert(index, item);
        }

        public void InsertRange(int index, T[] newItems)
        {
            this.CheckWritable();
            this.items.InsertRange(index, newItems);
        }

        /// <summary>
        /// Returns the index the item had, or -1 when the list does not hold it.
        /// </summary>
        public int Remove(T item)
        {
            this.CheckWritable();
            int index = this.items.IndexOf(item);
            if (index >= 0)
            {
                this.items.RemoveAt(index);
            }

            return index;
        }

        public void RemoveRange(T[] oldItems)
        {
            foreach (var item in oldItems)
            {
                this.Remove(item);
            }
        }

        public void RemoveRange(int index, int count)
        {
            this.CheckWritable();
            this.items.RemoveRange(index, count);
        }

        public void RemoveAt(int index)
        {
            this.CheckWritable();
            this.items.RemoveAt(index);
        }

        public void RemoveAll(Predicate<T> match)
        {
            this.CheckWritable();
            this.items.RemoveAll(match);
        }

        public void Clear()
        {
            this.CheckWritable();
            this.items.Clear();
        }

        /// <summary>
        /// An exception of the comparer comes wrapped in InvalidOperationException, as from
        /// List.Sort.
        /// </summary>
        public void Sort()
        {
            this.CheckWritable();
            if (this.comparer != null)
            {
                this.items.Sort(this.comparer);
            }
        }

        public bool Contains(T item) => this.items.Contains(item);

        public int IndexOf(T item) => this.items.IndexOf(item);

        public void CopyTo(T[] array, int arrayIndex) => this.items.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => this.items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        private void CheckWritable()
        {
            if (this.IsReadOnly)
            {
                throw new NotSupportedException("The list is read-only.");
            }
        }
    }
}
