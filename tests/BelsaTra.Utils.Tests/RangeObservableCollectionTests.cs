/*
 * Tests RangeObservableCollection: bulk calls raise only Reset events, and AddRangeWithoutCleaning
 * makes the collection match a given list while keeping items already there.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using BelsaTra.Utils;
using Xunit;

namespace BelsaTra.Utils.Tests
{
    public class RangeObservableCollectionTests
    {
        [Fact]
        public void RangeCallsRaiseOnlyResets()
        {
            var collection = new RangeObservableCollection<int>();
            var actions = new List<NotifyCollectionChangedAction>();
            collection.CollectionChanged += (s, e) => actions.Add(e.Action);

            collection.AddRange(new[] { 1, 2, 3 });
            collection.RemoveRange(new[] { 2 });
            Assert.Equal(new[] { 1, 3 }, collection);
            collection.SetAll(new[] { 4, 5 });
            Assert.Equal(new[] { 4, 5 }, collection);

            Assert.NotEmpty(actions);
            // At least one event came, and every one was a Reset, so listeners get no per-item Add
            // or Remove.
            Assert.All(actions, a => Assert.Equal(NotifyCollectionChangedAction.Reset, a));
        }

        [Fact]
        public void AddRangeWithoutCleaningFollowsTheGivenItems()
        {
            var collection = new RangeObservableCollection<int>(new[] { 1, 2 });

            // The result holds exactly the given items: ones already there keep their places, new
            // ones go to the end, others are removed; {5,6,7} followed by {6,8,9,1} keeps 6 first
            // and appends 8, 9 and 1.
            collection.AddRangeWithoutCleaning(new[] { 2, 3, 1 });
            Assert.Equal(new[] { 1, 2, 3 }, collection);
            collection.AddRangeWithoutCleaning(new[] { 3 });
            Assert.Equal(new[] { 3 }, collection);
            collection.AddRangeWithoutCleaning(new[] { 4 });
            Assert.Equal(new[] { 4 }, collection);
            collection.AddRangeWithoutCleaning(new[] { 5, 6, 7 });
            collection.AddRangeWithoutCleaning(new[] { 6, 8, 9, 1 });
            Assert.Equal(new[] { 6, 8, 9, 1 }, collection);
        }
    }
}
