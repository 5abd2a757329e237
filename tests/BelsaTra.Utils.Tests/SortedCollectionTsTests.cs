/*
 * Tests for SortedCollectionTs, a locked collection that keeps items ordered by a comparer. They
 * cover duplicate control, untyped range calls through IRangeCollection, and an ObservableList
 * mirror that only changes when UpdateObservableList runs on the dispatcher thread. Before each
 * test, the constructor points the static UIDispatcher.Dispatcher at the test's own thread. The
 * assembly attribute turns off parallel runs, so one test's thread cannot replace that dispatcher
 * while another test is using it. The mirror tests check which CollectionChanged actions a batch
 * of pending changes turns into.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using BelsaTra.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaTra.Utils.Tests
{
    public class SortedCollectionTsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test sets the dispatcher to its own
        /// thread.
        /// </summary>
        public SortedCollectionTsTests()
        {
            // The thread that runs the test is the UI thread.
            UIDispatcher.Dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// With the ordinal comparer, strings sort by character code. The items are added in a
        /// single call.
        /// </summary>
        private static SortedCollectionTs<string> Words(params string[] words)
        {
            var collection = new SortedCollectionTs<string>(StringComparer.Ordinal);
            collection.Add(words);
            return collection;
        }

        [Fact]
        public void ItemsComeOutSortedByTheComparer()
        {
            var collection = Words("pear", "apple", "fig");
            collection.Add("banana");
            collection.Add("cherry");

            Assert.Equal(new[] { "apple", "banana", "cherry", "fig", "pear" }, collection.ToArray());
            Assert.Equal(3, collection.IndexOf("fig"));
            Assert.Equal("pear", collection[4]);
            // The collection holds five items, so index 5 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => collection[5]);
        }

        [Fact]
        public void WithoutDuplicatesAnEqualItemIsRefused()
        {
            var collection = Words("a");
            // Duplicates are turned off after "a" is already present. The second "a" is refused,
            // and of "b", "a", "b" only one "b" is kept.
            collection.AllowDuplicates = false;
            collection.Add("a");
            collection.Add("b", "a", "b");

            Assert.Equal(new[] { "a", "b" }, collection.ToArray());
        }

        [Fact]
        public void ChangesKeepTheItemsTheyShould()
        {
            var collection = Words("c", "a", "e", "b", "d");

            // Insert puts "z" at the requested index and does not re-sort. That is why "z" comes
            // before "a".
            collection.Insert(0, "z");
            Assert.Equal(new[] { "z", "a", "b", "c", "d", "e" }, collection.ToArray());
            Assert.True(collection.Remove("z"));
            Assert.False(collection.Remove("y"));
            // After "z" is removed the items are a, b, c, d, e. RemoveAt(1) drops "b", and
            // RemoveAll drops "d", leaving a, c, e.
            collection.RemoveAt(1);
            collection.RemoveAll(i => i == "d");
            Assert.Equal(new[] { "a", "c", "e" }, collection.ToArray());

            // SetAll replaces the whole contents and sorts them, so y, x comes back as x, y.
            collection.SetAll(new[] { "y", "x" });
            Assert.Equal(new[] { "x", "y" }, collection.ToArray());
            collection.Clear();
            Assert.Empty(collection);
        }

        [Fact]
        public void SettingTheComparerResorts()
        {
            // Without a comparer, items keep the order they were added in. Assigning a comparer
            // later re-sorts what is already there.
            var collection = new SortedCollectionTs<string>();
            collection.Add("b");
            collection.Add("a");
            collection.Add("c");
            Assert.Equal(new[] { "b", "a", "c" }, collection.ToArray());

            collection.Comparer = StringComparer.Ordinal;
            Assert.Equal(new[] { "a", "b", "c" }, collection.ToArray());
        }

        [Fact]
        public void RangeCallsSkipItemsOfAnotherType()
        {
            var collection = Words();
            IRangeCollection range = collection;

            // The integer 1 is skipped while the strings are added and sorted. Later the 2 in
            // RemoveRange is ignored, and SetAll with 3 and "d" leaves only "d".
            range.AddRange(new object[] { "b", 1, "a", "c" });
            Assert.Equal(new[] { "a", "b", "c" }, collection.ToArray());
            range.RemoveRange(new object[] { "a", 2 });
            Assert.Equal(new[] { "b", "c" }, collection.ToArray());
            range.SetAll(new object[] { 3, "d" });
            Assert.Equal(new[] { "d" }, collection.ToArray());
        }

        [Fact]
        public void LockingCallInsideForeachThrows()
        {
            var collection = Words("a", "b");

            // Enumerating holds the lock, and the lock does not allow re-entry. Both reading Count
            // and adding inside the loop throw. After the loop the count is still 2, so "c" was
            // never added.
            foreach (var item in collection)
            {
                Assert.Throws<LockRecursionException>(() => collection.Count);
                Assert.Throws<LockRecursionException>(() => collection.Add("c"));
            }

            Assert.Equal(2, collection.Count);
        }

        [Fact]
        public void ObservableListFollowsSingleEventsAsOneReplace()
        {
            var collection = Words("a", "b", "c");
            var list = collection.ObservableList;
            // Syncing here, before the handlers are attached, keeps the three initial adds out of
            // the recorded actions.
            collection.UpdateObservableList();
            var actions = new List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => actions.Add(e.Action);
            var updates = 0;
            collection.Updated += (s, e) => updates++;

            // "b" is removed at index 1 and "bb" lands at index 1. The two pending changes reach
            // the list as a single Replace, with one Updated event.
            collection.Remove("b");
            collection.Add("bb");
            collection.UpdateObservableList();

            Assert.Equal("Replace", string.Join(",", actions));
            Assert.Equal(collection.ToArray(), list);
            Assert.Equal(1, updates);

            actions.Clear();
            // "d" goes to the end and index 0 is removed. These positions do not coincide, so they
            // stay a separate Add and Remove.
            collection.Add("d");
            collection.RemoveAt(0);
            collection.UpdateObservableList();
            Assert.Equal("Add,Remove", string.Join(",", actions));
            Assert.Equal(collection.ToArray(), list);

            // With nothing pending, this update raises no Updated event, so the count stays at 2.
            collection.UpdateObservableList();
            Assert.Equal(2, updates);
        }

        [Fact]
        public void ObservableListIsRebuiltAfterManyEventsOrAReset()
        {
            var collection = Words();
            var list = collection.ObservableList;
            var actions = new List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => actions.Add(e.Action);

            // Counting down makes every add land at the front. Eleven pending changes are
            // delivered only as Reset events.
            for (var i = 10; i >= 0; i--)
            {
                collection.Add(i.ToString("00"));
            }
            collection.UpdateObservableList();
            Assert.Equal(Enumerable.Range(0, 11).Select(i => i.ToString("00")), list);
            Assert.All(actions, a => Assert.Equal(NotifyCollectionChangedAction.Reset, a));

            actions.Clear();
            // A two-item Add in one call also reaches the list only through Reset events.
            collection.Add("x", "y");
            collection.UpdateObservableList();
            Assert.Equal(collection.ToArray(), list);
            Assert.All(actions, a => Assert.Equal(NotifyCollectionChangedAction.Reset, a));
        }

        [Fact]
        public void UpdateOnAnotherThreadThrows()
        {
            var collection = Words("a");
            Exception thrown = null;
            // Record.Exception catches the throw on the worker thread so that it can be asserted
            // after Join. The worker thread does not own the dispatcher.
            var thread = new Thread(() => thrown = Record.Exception(() => collection.UpdateObservableList()));
            thread.Start();
            thread.Join();

            Assert.IsType<InvalidOperationException>(thrown);
        }

        [Fact]
        public void CancelMakesTheNextUpdateRebuild()
        {
            var collection = Words("a", "c");
            var list = collection.ObservableList;
            var actions = new List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => actions.Add(e.Action);

            // Cancel, followed by an add, makes the next update rebuild the list with a Reset
            // instead of raising an Add for "b".
            collection.Cancel();
            collection.Add("b");
            collection.UpdateObservableList();

            Assert.Equal(new[] { "a", "b", "c" }, list);
            Assert.DoesNotContain(NotifyCollectionChangedAction.Add, actions);
            Assert.Contains(NotifyCollectionChangedAction.Reset, actions);
        }
    }
}
