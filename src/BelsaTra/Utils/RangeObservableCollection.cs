/*
 * ObservableCollection that can add, remove or replace many items and raise a single Reset
 * notification instead of one per item. Bulk methods set _suppressNotification, which makes
 * OnCollectionChanged drop events, and clear it before raising Reset. The non-generic
 * IRangeCollection members forward to the typed methods, and silently drop items that are not of
 * type T.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace BelsaTra.Utils
{
    public class RangeObservableCollection<T> : ObservableCollection<T>, IRangeCollection
    {
        /// <summary>
        /// While true, every collection-changed event is dropped; the bulk methods must clear it
        /// before raising their Reset.
        /// </summary>
        private bool _suppressNotification = false;

        public RangeObservableCollection()
        {
        }

        public RangeObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suppressNotification)
                base.OnCollectionChanged(e);
        }

        public void AddRange(IEnumerable<T> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            // If enumerating the list or an Add throws, the flag stays set and later changes go
            // unreported.
            _suppressNotification = true;

            foreach (T item in list)
            {
                Add(item);
            }
            _suppressNotification = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Example: with the collection [a,b,c] and the list [b,d], d is appended, giving
        /// [a,b,c,d], then a and c are removed, leaving [b,d]. Kept items keep their order, and
        /// both checks use default equality.
        /// </summary>
        public void AddRangeWithoutCleaning(IEnumerable<T> list)
        {
            // Adds the given items that are missing, then removes the items the list lacks. Each
            // call raises normal per-item events.
            foreach (T iter in list)
            {
                if (!this.Items.Contains(iter))
                    Add(iter);
            }

            List<T> ItemToRemove = new List<T>();
            foreach (T iter in this.Items)
            {
                if (!list.Contains(iter))
                    ItemToRemove.Add(iter);
            }

            foreach (T iter in ItemToRemove)
            {
                this.Remove(iter);
            }

            ItemToRemove.Clear();
        }

        public void RemoveRange(IEnumerable<T> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            _suppressNotification = true;

            foreach (T item in list)
            {
                Remove(item);
            }
            _suppressNotification = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void SetAll(IEnumerable<T> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            _suppressNotification = true;

            // Clear runs while notifications are suppressed, so listeners see only the Reset
            // raised after the new items are in.
            Clear();
            AddRange(list);

            _suppressNotification = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }


        void IRangeCollection.AddRange(System.Collections.IEnumerable items)
        {
            AddRange(items.OfType<T>());
        }

        void IRangeCollection.RemoveRange(System.Collections.IEnumerable items)
        {
            RemoveRange(items.OfType<T>());
        }

        void IRangeCollection.SetAll(System.Collections.IEnumerable items)
        {
            SetAll(items.OfType<T>());
        }

    }
}
