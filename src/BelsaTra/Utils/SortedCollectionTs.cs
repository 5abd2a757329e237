/*
 * A thread-safe sorted collection wraps an inner SortedList<T> behind a ReaderWriterLockSlim, so
 * reads take the read lock and mutations take the write lock, each with a millisecond timeout.
 * Mutations also record change events in an ObservableHelper, and UpdateObservableList later
 * replays them on the UI thread into a lazily created RangeObservableCollection, then raises
 * Updated. The comparer is wrapped so that every comparison checks a shared
 * CancellationTokenSource. Cancel trips that token, which aborts a sort or search in progress; the
 * abort is caught and the token source is replaced. A wrapper lock type records timing and lock
 * counters through LogTemp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using log4net;

namespace BelsaTra.Utils
{
    /// <summary>
    /// Showing Count in the debugger runs the Count getter, so it takes the read lock and can block
    /// or time out like any other read.
    /// </summary>
    [DebuggerDisplay("{" + nameof(DebugName) + "}, Count = {" + nameof(Count) + "}")]
    public class SortedCollectionTs<T> : ICollection<T>, IRangeCollection, INotifyPropertyChanged
    {
        /// <summary>
        /// Collects change events between UI updates; every mutating path reports to it while
        /// holding the write lock.
        /// </summary>
        private readonly SortedCollectionTs<T>.ObservableHelper observableHelper;
        /// <summary>
        /// Kept so that Comparer can hand back the caller's comparer and not the cancellable
        /// wrapper.
        /// </summary>
        private CancellableComparer comparer;
        /// <summary>
        /// Raised from UpdateObservableList after pending changes are applied; while it has
        /// subscribers, changes are queued even if ObservableList was never read.
        /// </summary>
        public event EventHandler Updated;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds the actual items; every access from members of this class goes through itemsLock,
        /// and the wrapped comparer keeps its order.
        /// </summary>
        private readonly SortedList<T> internalItems = new SortedList<T>();
        /// <summary>
        /// NoRecursion means a thread already holding this lock in any mode gets a
        /// LockRecursionException if it enters again, for example by calling Count inside a foreach
        /// over this collection.
        /// </summary>
        private readonly ReaderWriterLockSlim itemsLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Milliseconds passed to every TryEnter call; when the wait runs out, a TimeoutException
        /// is thrown and the operation is not performed.
        /// </summary>
        public int Timeout { get; set; } = 30000;
        /// <summary>
        /// Replaced after each Cancel, so a cancellation affects only the work running at that
        /// moment.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public SortedCollectionTs()
        {
            // The helper keeps a reference back to this instance to read DebugName, the Updated
            // subscribers and the items when it rebuilds.
            this.observableHelper = new ObservableHelper(this);

            DisposableHelper.AutoDispose(this, itemsLock);
        }

        /// <summary>
        /// Sets the comparer directly, without the lock or a Reset, because no other code can see
        /// the instance yet.
        /// </summary>
        public SortedCollectionTs(IComparer<T> comparer)
            : this()
        {
            this.OnSetComparer(comparer);
        }

        public string DebugName { get; set; }

        public RangeObservableCollection<T> ObservableList => observableHelper.ObservableList;

        #region IList

        /// <summary>
        /// Read-only positional access under the read lock; there is no setter, so items change
        /// position only through the sorted inner list.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if (!this.itemsLock.TryEnterReadLock(this.Timeout))
                {
                    ThrowTimeoutException();
                }

                try
                {
                    // Checked inside the lock so that the count cannot change between the check
                    // and the read.
                    if (index < 0 || index >= this.internalItems.Count)
                    {
                        throw new ArgumentOutOfRangeException(nameof(index));
                    }

                    return this.internalItems[index];
                }
                finally
                {
                    this.itemsLock.ExitReadLock();
                }
            }
        }

        #endregion

        #region ICollection

        public int Count
        {
            get
            {
                if (!this.itemsLock.TryEnterReadLock(this.Timeout))
                {
                    ThrowTimeoutException();
                }

                try
                {
                    return this.internalItems.Count;
                }
                finally
                {
                    this.itemsLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// The getter returns the unwrapped comparer. The setter replaces it under the write lock
        /// and marks the observable view for a full rebuild.
        /// </summary>
        public IComparer<T> Comparer
        {
            get => this.comparer?.OriginalComparer;
            set => this.ExecuteWithWriteLock(
                () =>
                {
                    this.OnSetComparer(value);
                    // Swapping comparers can reorder the items, so queued index-based events would
                    // no longer match and a full reset is requested.
                    this.observableHelper.Reset();
                },
                "SetComparer");
        }

        /// <summary>
        /// Wraps a non-null comparer so each comparison can throw on cancellation; null clears the
        /// comparer on both this class and the inner list.
        /// </summary>
        protected void OnSetComparer(IComparer<T> comparer)
        {
            this.internalItems.Comparer = this.comparer = comparer != null ? new CancellableComparer(this, comparer) : null;
        }

        public bool IsReadOnly
        {
            get => this.internalItems.IsReadOnly;
            protected set => this.internalItems.IsReadOnly = value;
        }

        public bool AllowDuplicates
        {
            get => this.internalItems.AllowDuplicates;
            set => this.internalItems.AllowDuplicates = value;
        }

        void ICollection<T>.Add(T item)
        {
            this.Add(new[] { item });
        }

        /// <summary>
        /// An empty array does nothing and takes no lock; otherwise all items are added in one
        /// write-lock section.
        /// </summary>
        public virtual void Add(params T[] items)
        {
            if (items.Length > 0)
            {
                this.ExecuteWithWriteLock(() => this.OnAdd(items), $"{nameof(Add)} {items.Length} items");
            }
        }

        /// <summary>
        /// One item produces a precise Add event at its sorted index. Several items are added in
        /// bulk and the view is marked for a full rebuild, because their indexes are not tracked.
        /// </summary>
        protected void OnAdd(T[] items)
        {
            if (items.Length == 1)
            {
                var item = items[0];
                var newIndex = this.internalItems.Add(item);
                // A negative index from the inner list means the item was not inserted, so no
                // event is queued.
                if (newIndex >= 0)
                {
                    this.observableHelper.Add(newIndex, item);
                }
            }
            else
            {
                this.internalItems.AddRange(items);
                this.observableHelper.Reset();
            }
        }

        /// <summary>
        /// Calls the public Add inside the inner list's InhibitSorting callback, so the locking and
        /// event handling are the same as for Add.
        /// </summary>
        protected void AddNoSorting(params T[] items)
        {
            this.internalItems.InhibitSorting(() => this.Add(items));
        }

        /// <summary>
        /// Places items at the given index in the inner list, not at a sorted position; empty input
        /// is ignored.
        /// </summary>
        public virtual void Insert(int index, params T[] items)
        {
            if (items.Length > 0)
            {
                this.ExecuteWithWriteLock(() => this.OnInsert(index, items), $"{nameof(Insert)} {items.Length} items");
            }
        }

        protected void OnInsert(int index, T[] items)
        {
            if (items.Length == 1)
            {
                var item = items[0];
                this.internalItems.Insert(index, item);
                // A negative index queues no event; a single insert at index 2 queues Add(2, item)
                // for the view.
                if (index >= 0)
                {
                    this.observableHelper.Add(index, item);
                }
            }
            else
            {
                this.internalItems.InsertRange(index, items);
                this.observableHelper.Reset();
            }
        }

        bool ICollection<T>.Remove(T item)
        {
            return this.Remove(new[] { item });
        }

        /// <summary>
        /// Returns false for empty input without locking. If the operation is canceled inside the
        /// lock, result keeps its initial false.
        /// </summary>
        public virtual bool Remove(params T[] items)
        {
            if (items.Length == 0)
            {
                return false;
            }

            var result = false;
            this.ExecuteWithWriteLock(() =>
                                              {
                                                  result = this.OnRemove(items);
                                              }, $"{nameof(Remove)} {items.Length} items");
            return result;
        }

        /// <summary>
        /// A single item reports whether it was found and queues a Remove at its former index.
        /// Several items always report true, even if none were present, and force a full reset.
        /// </summary>
        protected bool OnRemove(T[] items)
        {
            bool result;
            if (items.Length == 1)
            {
                var item = items[0];
                var oldIndex = this.internalItems.Remove(item);
                if (oldIndex < 0)
                {
                    result = false;
                }
                else
                {
                    this.observableHelper.Remove(oldIndex, item);
                    result = true;
                }
            }
            else
            {
                this.internalItems.RemoveRange(items);
                this.observableHelper.Reset();
                result = true;
            }

            return result;
        }

        public virtual void RemoveAt(int index)
        {
            this.ExecuteWithWriteLock(() => this.OnRemoveAt(index), $"{nameof(RemoveAt)} {index} items");
        }

        /// <summary>
        /// The item is read before removal so that the queued Remove event can carry it, which lets
        /// a later Add at the same index collapse into a Replace.
        /// </summary>
        protected void OnRemoveAt(int index)
        {
            var item = this.internalItems[index];
            this.internalItems.RemoveAt(index);
            this.observableHelper.Remove(index, item);
        }

        public virtual void RemoveRange(int index, int count)
        {
            this.ExecuteWithWriteLock(() => this.OnRemoveRange(index, count), nameof(RemoveRange));
        }

        /// <summary>
        /// Always forces a full rebuild of the view rather than queuing count individual removals.
        /// </summary>
        protected void OnRemoveRange(int index, int count)
        {
            this.internalItems.RemoveRange(index, count);
            this.observableHelper.Reset();
        }

        /// <summary>
        /// Scans first so that no write lock is taken and no reset occurs when nothing matches. The
        /// match predicate runs twice per matching item, once here and once in the inner list.
        /// </summary>
        public virtual void RemoveAll(Predicate<T> match)
        {
            // Any enumerates through the locking Enumerator, and its read lock is released before
            // the write lock is requested; with NoRecursion, holding both would throw.
            if (this.Any(i => match(i)))
            {
                this.ExecuteWithWriteLock(() => this.OnRemoveAll(match), nameof(RemoveAll));
            }
        }

        protected virtual void OnRemoveAll(Predicate<T> match)
        {
            this.internalItems.RemoveAll(match);
            this.observableHelper.Reset();
        }

        public virtual void Clear()
        {
            // An empty collection returns early, so no write lock is taken and no reset is queued.
            if (this.Count == 0)
            {
                return;
            }

            this.ExecuteWithWriteLock(
                () =>
                    {
                        this.internalItems.Clear();
                        this.observableHelper.Reset();
                    }, nameof(Clear));
        }

        /// <summary>
        /// Clear and Add take the write lock separately, so other threads can observe the
        /// collection empty between the two steps.
        /// </summary>
        public virtual void SetAll(T[] items)
        {
            this.Clear();
            this.Add(items);
        }

        /// <summary>
        /// Re-sorts under the write lock with the cancellable comparer, so Cancel from another
        /// thread can abort it mid-way. The full reset covers the reordering.
        /// </summary>
        public virtual void Sort()
        {
            if (this.Count == 0)
            {
                return;
            }

            this.ExecuteWithWriteLock(
                () =>
                {
                    this.internalItems.Sort();
                    this.observableHelper.Reset();
                },
                nameof(Sort));
        }

        /// <summary>
        /// A search interrupted by cancellation in the comparer reports false instead of throwing.
        /// </summary>
        public bool Contains(T item)
        {
            if (!this.itemsLock.TryEnterReadLock(this.Timeout))
            {
                ThrowTimeoutException();
            }

            try
            {
                return this.internalItems.Contains(item);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (InvalidOperationException ex)
            {
                if (ex.InnerException is OperationCanceledException)
                {
                    return false;
                }

                throw ex;
            }
            finally
            {
                this.itemsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Same locking and cancellation handling as Contains; a canceled search returns -1, as if
        /// the item were absent.
        /// </summary>
        public int IndexOf(T item)
        {
            if (!this.itemsLock.TryEnterReadLock(this.Timeout))
            {
                ThrowTimeoutException();
            }
            try
            {
                return this.internalItems.IndexOf(item);
            }
            catch (OperationCanceledException)
            {
                return -1;
            }
            catch (InvalidOperationException ex)
            {
                if (ex.InnerException is OperationCanceledException)
                {
                    return -1;
                }
                throw ex;
            }
            finally
            {
                this.itemsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Copies under the read lock, so the array receives a consistent snapshot.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            if (!this.itemsLock.TryEnterReadLock(this.Timeout))
            {
                ThrowTimeoutException();
            }

            try
            {
                this.internalItems.CopyTo(array, arrayIndex);
            }
            finally
            {
                this.itemsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Holds the read lock from construction until Dispose and reads the live list by index, so
        /// writers block for the whole enumeration. foreach and LINQ dispose the enumerator when
        /// they finish.
        /// </summary>
        private class Enumerator : IEnumerator<T>
        {
            private readonly SortedCollectionTs<T> collection;
            private bool isDisposed;
            private int currentIndex = -1;
            Stopwatch sw = Stopwatch.StartNew();

            public Enumerator(SortedCollectionTs<T> collection)
            {
                this.collection = collection;
                // If the lock cannot be taken in time, the constructor throws and no enumerator is
                // returned.
                if (!this.collection.itemsLock.TryEnterReadLock(this.collection.Timeout))
                {
                    ThrowTimeoutException();
                }
            }

            /// <summary>
            /// Reading Current before the first MoveNext, or after it returns false, indexes
            /// outside the list and throws.
            /// </summary>
            public T Current => this.collection.internalItems[this.currentIndex];

            object IEnumerator.Current => this.Current;

            /// <summary>
            /// For 3 items, the calls move currentIndex to 0, 1 and 2 and return true, then move it
            /// to 3 and return false.
            /// </summary>
            public bool MoveNext()
            {
                this.currentIndex++;
                return this.currentIndex >= 0 && this.currentIndex < this.collection.internalItems.Count;
            }

            public void Reset()
            {
                this.currentIndex = -1;
            }

            public void Dispose()
            {
                // The flag keeps a second Dispose from releasing the read lock twice, which would
                // throw SynchronizationLockException.
                if (this.isDisposed)
                {
                    return;
                }

                this.isDisposed = true;
                this.collection.itemsLock.ExitReadLock();
                this.collection.LogTemp($"Enumerator disposed (index = {this.currentIndex})");
            }

            private void SafeRelease()
            {
                this.collection.itemsLock.ExitReadLock();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// Unlike the generic version, this copies the items to a List under the lock and releases
        /// it at once, so iteration holds no lock and does not see later changes.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            if (!this.itemsLock.TryEnterReadLock(this.Timeout))
            {
                ThrowTimeoutException();
            }
            try
            {
                return this.internalItems.ToList().GetEnumerator();
            }
            finally
            {
                this.itemsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// OfType keeps only elements of type T and silently drops the others before the batch Add.
        /// </summary>
        void IRangeCollection.AddRange(IEnumerable items)
        {
            this.Add(items.OfType<T>().ToArrayIfNeeded());
        }

        void IRangeCollection.RemoveRange(IEnumerable items)
        {
            this.Remove(items.OfType<T>().ToArrayIfNeeded());
        }

        void IRangeCollection.SetAll(IEnumerable items)
        {
            this.SetAll(items.OfType<T>().ToArrayIfNeeded());
        }

        /// <summary>
        /// Shared by every lock-acquiring path so that a timeout always surfaces as the same
        /// TimeoutException.
        /// </summary>
        protected static void ThrowTimeoutException()
        {
            throw new TimeoutException("Cannot acquire the lock within the specified time.");
        }

        #endregion

        #region Cancellation

        protected bool IsCancellationRequested => this.cancellationTokenSource.IsCancellationRequested;

        protected void ThrowIfCancellationRequested()
        {
            this.cancellationTokenSource.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// The call order matters. Cancel makes the comparer throw on its next comparison, so a
        /// write section doing a sort unwinds and frees the lock. The view is marked for a rebuild,
        /// because the interrupted work may have left the list changed. Only then does the write
        /// lock install a fresh token source.
        /// </summary>
        public virtual void Cancel()
        {
            if (this.itemsLock.IsWriteLockHeld || this.itemsLock.WaitingWriteCount > 0)
            {
                this.LogTemp(nameof(Cancel));
            }
            this.cancellationTokenSource.Cancel();
            this.observableHelper.Reset();
            // Until this replacement runs, IsCancellationRequested stays true, so
            // UpdateObservableList skips and comparisons keep failing.
            this.ExecuteWithWriteLock(() => this.cancellationTokenSource = new CancellationTokenSource(), nameof(Cancel));
        }

        #endregion

        #region Update

        /// <summary>
        /// Must run on the UI dispatcher thread, because it mutates the bound ObservableList.
        /// </summary>
        public virtual void UpdateObservableList()
        {
            if (!UIDispatcher.Dispatcher.CheckAccess())
            {
                throw new InvalidOperationException(nameof(this.UpdateObservableList) + " can be called only on main thread");
            }

            if (this.IsCancellationRequested)
            {
                this.LogTemp(nameof(this.UpdateObservableList) + " skipped because was canceled");
                return;
            }

            var notify = false;
            // The upgradeable lock lets ordinary readers continue while writers and other
            // upgradeable holders wait, so the queue and items stay stable while they are
            // replayed.
            this.ExecuteWithUpgradeableLock(
                () =>
                {
                    notify = this.observableHelper.Update();
                }, nameof(UpdateObservableList));

            // Notification happens after the lock is released, so handlers can read the collection
            // without tripping the no-recursion rule.
            if (notify)
            {
                this.NotifyUpdate();
            }
        }

        /// <summary>
        /// Override hook that runs before the Updated event on each successful update.
        /// </summary>
        protected virtual void OnUpdated()
        {
        }

        private void NotifyUpdate()
        {
            this.OnUpdated();
            this.Updated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises PropertyChanged, with the caller's member name as the default property name.
        /// </summary>
        public void Notify([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs a mutation under the write lock. Cancellation, whether thrown directly or wrapped
        /// in an InvalidOperationException, is swallowed, and the lock is always released. Changes
        /// the action made before the cancellation remain.
        /// </summary>
        protected void ExecuteWithWriteLock(Action action, [CallerMemberName] string message = null)
        {
            UIDispatcher.Dispatcher.CheckAccess();
            if (!this.itemsLock.TryEnterWriteLock(this.Timeout))
            {
                ThrowTimeoutException();
            }

            try
            {
                action?.Invoke();
            }
            catch (OperationCanceledException)
            {
                LogTemp("Canceled");
            }
            catch (InvalidOperationException ex)
            {
                if (ex.InnerException is OperationCanceledException)
                {
                    LogTemp("Canceled");
                    return;
                }
                throw ex;
            }
            finally
            {
                this.itemsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Unlike the write-lock version, this does not catch cancellation, and it requires a
        /// non-null action.
        /// </summary>
        protected void ExecuteWithUpgradeableLock(Action action, [CallerMemberName] string message = null)
        {
            if (!this.itemsLock.TryEnterUpgradeableReadLock(this.Timeout))
            {
                ThrowTimeoutException();
            }

            try
            {
                action.Invoke();
            }
            finally
            {
                this.itemsLock.ExitUpgradeableReadLock();
            }
        }

        #endregion

        /// <summary>
        /// Spaces in DebugName become underscores; a null DebugName leaves the text before the
        /// count empty.
        /// </summary>
        public override string ToString()
        {
            return $"{this.DebugName?.Replace(" ", "_")} (Count = {this.internalItems.Count})";
        }

        public bool DebugLog { get; set; } = false;

        private static readonly ILog logger = LogManager.GetLogger("MediaManager");

        /// <summary>
        /// The body is empty, so every LogTemp call in this class has no effect.
        /// </summary>
        public void LogTemp(string message)
        {
        }

        #region ObservableHelper

        /// <summary>
        /// Makes long-running sorts and searches cancellable: each comparison first checks the
        /// owning collection's current token.
        /// </summary>
        private class CancellableComparer : IComparer<T>
        {
            private readonly SortedCollectionTs<T> parent;

            public CancellableComparer(SortedCollectionTs<T> parent, IComparer<T> originalComparer)
            {
                this.parent = parent;
                this.OriginalComparer = originalComparer;
            }

            public IComparer<T> OriginalComparer { get; }

            public int Compare(T x, T y)
            {
                // The token source is read from the parent on each call, so a comparer created
                // before a Cancel sees the replacement source afterwards.
                this.parent.ThrowIfCancellationRequested();
                return this.OriginalComparer.Compare(x, y);
            }
        }

        /// <summary>
        /// Buffers index-based changes made under the write lock until the UI thread applies them.
        /// A reset flag replaces the whole queue with a full resynchronisation.
        /// </summary>
        private class ObservableHelper
        {
            private enum EventType
            {
                Add,
                Remove,
                Replace
            }

            private RangeObservableCollection<T> observableList;
            private readonly SortedCollectionTs<T> parentCollection;
            private readonly Queue<EventItem> eventsQueue = new Queue<EventItem>();
            /// <summary>
            /// Once set, incoming Add and Remove events are ignored until Update performs a full
            /// SetAll and clears it.
            /// </summary>
            private bool reset;

            // created on first access for memory usage
            public RangeObservableCollection<T> ObservableList => this.observableList ?? (this.observableList = new RangeObservableCollection<T>(this.parentCollection));

            public ObservableHelper(SortedCollectionTs<T> parentCollection)
            {
                this.parentCollection = parentCollection;
            }

            /// <summary>
            /// Records an insertion, merging it with a lone queued Remove at the same index:
            /// Remove(3, a) then Add(3, a) cancel out, while Remove(3, a) then Add(3, b) become
            /// Replace(3, b).
            /// </summary>
            public void Add(int index, T item)
            {
                // Nothing is queued while a reset is pending, or when no view exists and nobody
                // listens to Updated.
                if (this.reset || (this.observableList == null && this.parentCollection.Updated == null))
                {
                    return;
                }

                if (this.parentCollection.DebugName == "Rich Tracks View")
                {
                    this.parentCollection.LogTemp($"{nameof(ObservableHelper)}: {nameof(Add)}({index}, item)");
                }

                // Merging is tried only when exactly one event is queued, so Peek returns that
                // event.
                if (this.eventsQueue.Count == 1)
                {
                    var lastItem = this.eventsQueue.Peek();
                    if (lastItem != null && lastItem.Type == EventType.Remove && lastItem.Index == index)
                    {
                        // Reference equality is used, so an equal but distinct object still
                        // becomes a Replace.
                        if (ReferenceEquals(lastItem.Item, item))
                        {
                            this.eventsQueue.Dequeue();
                        }
                        else
                        {
                            lastItem.Type = EventType.Replace;
                            lastItem.Item = item;
                        }

                        return;
                    }
                }

                this.eventsQueue.Enqueue(new EventItem(EventType.Add, index, item));
            }

            /// <summary>
            /// Queues a removal under the same conditions that Add uses for skipping.
            /// </summary>
            public void Remove(int index, T item)
            {
                if (!this.reset && (this.observableList != null || this.parentCollection.Updated != null))
                {
                    if (this.parentCollection.DebugName == "Rich Tracks View")
                    {
                        this.parentCollection.LogTemp($"{nameof(ObservableHelper)}: {nameof(Remove)}({index}, item)");
                    }

                    this.eventsQueue.Enqueue(new EventItem(EventType.Remove, index, item));
                }
            }

            public void Reset()
            {
                if (this.parentCollection.DebugName == "Rich Tracks View")
                {
                    this.parentCollection.LogTemp($"{nameof(ObservableHelper)}: {nameof(Reset)}");
                }
                this.reset = true;
            }

            /// <summary>
            /// Returns false only when there is nothing pending. It returns true even when no view
            /// exists, so that Updated still fires. Any pending state is then cleared.
            /// </summary>
            public bool Update()
            {
                if (!this.reset && this.eventsQueue.Count == 0)
                {
                    return false;
                }

                if (this.parentCollection.DebugName == "Rich Tracks View")
                {
                    this.parentCollection.LogTemp($"{nameof(ObservableHelper)}: {nameof(Update)}");
                }

                if (this.observableList != null)
                {
                    // A pending reset, or more than 10 queued events, for example 11 single adds,
                    // replaces the view's contents with the current items in one call rather than
                    // replaying them one by one.
                    if (this.reset || this.eventsQueue.Count > 10)
                    {
                        this.observableList.SetAll(this.parentCollection);
                    }
                    else
                    {
                        // Events are replayed in queue order, because each index assumes all
                        // earlier events have already been applied.
                        while (this.eventsQueue.Count > 0)
                        {
                            var item = this.eventsQueue.Dequeue();
                            switch (item.Type)
                            {
                                case EventType.Add:
                                    this.observableList.Insert(item.Index, item.Item);
                                    break;
                                case EventType.Remove:
                                    this.observableList.RemoveAt(item.Index);
                                    break;
                                case EventType.Replace:
                                    this.observableList[item.Index] = item.Item;
                                    break;
                            }
                        }
                    }
                }

                // The queue is also cleared after a full SetAll, because the rebuilt view already
                // includes those events.
                this.reset = false;
                this.eventsQueue.Clear();
                return true;
            }

            /// <summary>
            /// Mutable, because Add turns a queued Remove into a Replace in place.
            /// </summary>
            private class EventItem
            {
                public EventItem(EventType type, int index, T item)
                {
                    this.Type = type;
                    this.Index = index;
                    this.Item = item;
                }

                public EventType Type { get; set; }

                public int Index { get; set; }

                public T Item { get; set; }
            }
        }

        #endregion

        #region Debug rwlocks and timeouts

        /// <summary>
        /// Forwards to a real ReaderWriterLockSlim and reports through LogTemp how long each
        /// acquisition waited and how long the lock was held.
        /// </summary>
        class MyReaderWriterLockSlim : IDisposable
        {
            private readonly ReaderWriterLockSlim real;
            private readonly SortedCollectionTs<T> parentCollection;
            Stopwatch readSw = new Stopwatch();
            Stopwatch writeSw = new Stopwatch();
            Stopwatch upgradeSw = new Stopwatch();

            public MyReaderWriterLockSlim(SortedCollectionTs<T> parentCollection, LockRecursionPolicy policy)
            {
                this.parentCollection = parentCollection;
                this.real = new ReaderWriterLockSlim(policy);
            }

            internal bool IsWriteLockHeld => this.real.IsWriteLockHeld;
            internal int WaitingWriteCount => this.real.WaitingWriteCount;
            internal int CurrentReadCount => this.real.CurrentReadCount;
            internal int WaitingReadCount => this.real.WaitingReadCount;
            internal int RecursiveWriteCount => this.real.RecursiveWriteCount;

            public bool TryEnterReadLock(int timeout, [CallerMemberName] string message = null)
            {
                // The stopwatch is restarted again after logging, so the recorded wait covers only
                // the TryEnterReadLock call itself.
                this.readSw.Restart();
                this.parentCollection.LogTemp("TryEnterReadLock " + message);
                this.LogStatus();
                this.readSw.Restart();
                var result = this.real.TryEnterReadLock(timeout);
                this.parentCollection.LogTemp($"EnteredReadLock {this.readSw.Elapsed.TotalMilliseconds:0.##} ms");
                // Restarted once more after acquisition, so the time logged in ExitReadLock is the
                // time the lock was held.
                this.readSw.Restart();
                return result;
            }

            public void ExitReadLock()
            {
                this.real.ExitReadLock();

                this.parentCollection.LogTemp($"ExitReadLock {this.readSw.Elapsed.TotalMilliseconds:0.##}");
            }

            public bool TryEnterWriteLock(int timeout, [CallerMemberName] string message = null)
            {
                this.writeSw.Restart();
                this.parentCollection.LogTemp("TryEnterWriteLock " + message);
                this.LogStatus();
                this.writeSw.Restart();
                var result = this.real.TryEnterWriteLock(timeout);
                this.parentCollection.LogTemp($"EnteredWriteLock {this.writeSw.Elapsed.TotalMilliseconds:0.##} ms");
                this.writeSw.Restart();
                return result;
            }

            public void ExitWriteLock()
            {
                this.real.ExitWriteLock();

                this.parentCollection.LogTemp($"ExitWriteLock {this.writeSw.Elapsed.TotalMilliseconds:0.##} ms");
            }

            internal bool TryEnterUpgradeableReadLock(int timeout, [CallerMemberName] string message = null)
            {
                this.upgradeSw.Restart();
                this.parentCollection.LogTemp("TryEnterUpgradeableReadLock " + message);
                this.LogStatus();
                this.upgradeSw.Restart();
                var result = this.real.TryEnterUpgradeableReadLock(timeout);
                this.parentCollection.LogTemp($"EnteredUpgradeableReadLock {this.upgradeSw.Elapsed.TotalMilliseconds:0.##}");
                this.upgradeSw.Restart();
                return result;
            }

            internal void ExitUpgradeableReadLock()
            {
                this.real.ExitUpgradeableReadLock();

                this.parentCollection.LogTemp($"ExitUpgradeableReadLock {this.upgradeSw.Elapsed.TotalMilliseconds:0.##}");
            }

            public void Dispose()
            {
                this.real.Dispose();
            }

            /// <summary>
            /// Lists only the non-zero counters, separated by commas, and logs nothing when all of
            /// them are zero.
            /// </summary>
            private void LogStatus()
            {
                var sb = new StringBuilder();
                if (this.real.CurrentReadCount > 0)
                {
                    sb.Append($"CurrentReadCount: {this.real.CurrentReadCount}, ");
                }

                if (this.real.WaitingReadCount > 0)
                {
                    sb.Append($"WaitingReadCount: {this.real.WaitingReadCount}, ");
                }

                if (this.real.RecursiveWriteCount > 0)
                {
                    sb.Append($"RecursiveWriteCount: {this.real.RecursiveWriteCount}, ");
                }

                if (this.real.WaitingWriteCount > 0)
                {
                    sb.Append($"WaitingWriteCount: {this.real.WaitingWriteCount}, ");
                }

                if (this.real.RecursiveUpgradeCount > 0)
                {
                    sb.Append($"RecursiveUpgradeCount: {this.real.RecursiveUpgradeCount}, ");
                }

                if (this.real.WaitingUpgradeCount > 0)
                {
                    sb.Append($"WaitingUpgradeCount: {this.real.WaitingUpgradeCount}, ");
                }

                if (sb.Length > 0)
                {
                    // Trim removes the trailing separator, so "CurrentReadCount: 2, " is logged as
                    // "CurrentReadCount: 2".
                    this.parentCollection.LogTemp(sb.ToString().Trim(' ', ','));
                }
            }
        }

        #endregion
    }
}
