/*
 * Unit tests for small helpers: enum casting with a fallback, rounding in XYType, seeded shuffles,
 * reading private members of a base class by reflection, public member lookup, enumerable and
 * dictionary extensions, and string-to-colour conversion. Each test builds its own data, calls the
 * helper and asserts on the result, so no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaTra.Types;
using Utils;
using Xunit;

namespace BelsaTra.Utils.Tests
{
    public class SmallHelpersTests
    {
        /// <summary>
        /// Apple is 0 and Pear is 1, so 1 is a defined value and 5 is not.
        /// </summary>
        private enum Fruit
        {
            Apple,
            Pear
        }

        [Fact]
        public void SafeCastFallsBackForUndefinedOrNull()
        {
            // Value 1 maps to Pear. The undefined 5 and the null input both return the supplied
            // fallback instead of throwing.
            Assert.Equal(Fruit.Pear, EnumUtil<Fruit>.SafeCast(1, Fruit.Apple));
            Assert.Equal(Fruit.Apple, EnumUtil<Fruit>.SafeCast(5, Fruit.Apple));
            Assert.Equal(Fruit.Pear, EnumUtil<Fruit>.SafeCast(null, Fruit.Pear));
        }

        [Fact]
        public void XYTypeRoundsHalfToEven()
        {
            // Both coordinates sit exactly halfway. Rounding to even gives 2 and 4; rounding away
            // from zero would give 3 for the first and fail the test.
            var xy = new XYType(2.5, 3.5);
            Assert.Equal(2, xy.intX());
            Assert.Equal(4, xy.intY());
        }

        [Fact]
        public void ShufflesArePermutationsRepeatedBySeed()
        {
            var items = Enumerable.Range(0, 20).ToList();
            var shuffled = new List<int>(items);
            // Two generators with the same seed 3 must give the same order. Sorting the result
            // back to 0..19 proves nothing was lost or duplicated.
            new Random(3).Shuffle(shuffled);
            var again = new List<int>(items);
            new Random(3).Shuffle(again);

            Assert.Equal(items, shuffled.OrderBy(i => i));
            // This depends on seed 3 not happening to leave the 20 items in their original order.
            Assert.NotEqual(items, shuffled);
            Assert.Equal(shuffled, again);

            // The enumerable overload takes the seed itself, so two calls with seed 5 must agree.
            Assert.Equal(items, items.Shuffle(5).OrderBy(i => i));
            Assert.Equal(items.Shuffle(5), items.Shuffle(5));
        }

        /// <summary>
        /// Secret and hidden are private to Base. Reading them through a Derived instance only
        /// works if the lookup walks up to the base type.
        /// </summary>
        private class Base
        {
            private int Secret { get; } = 7;
            private string hidden = "field";
        }

        private class Derived : Base
        {
        }

        [Fact]
        public void ReflectionHelperReadsPrivateMembersOfABaseClass()
        {
            var derived = new Derived();
            Assert.Equal(7, ReflectionHelper.GetPropertyValue(derived, "Secret"));
            Assert.Equal("field", ReflectionHelper.GetFieldValue(derived, "hidden"));
            // An unknown name throws NullReferenceException rather than returning null.
            Assert.Throws<NullReferenceException>(() => ReflectionHelper.GetPropertyValue(derived, "Missing"));
            Assert.Throws<NullReferenceException>(() => ReflectionHelper.GetFieldValue(derived, "missing"));
        }

        [Fact]
        public void HasMethodAndHasPropertyFindPublicMembers()
        {
            Assert.True("text".HasMethod("IndexOf"));
            // Clone and Length are public members of string, so they must be found as well.
            Assert.True("text".HasMethod("Clone"));
            Assert.False("text".HasMethod("Missing"));
            Assert.True("text".HasProperty("Length"));
            Assert.False("text".HasProperty("Missing"));
        }

        [Fact]
        public void EnumerableExtensionsWork()
        {
            var items = new[] { 1, 2, 3, 2 };
            var seen = new List<int>();
            items.ForEach(seen.Add);
            ((IEnumerable<int>)null).ForEach(seen.Add);
            // Calling ForEach on a null source adds nothing, so seen holds just the four items in
            // order.
            Assert.Equal(items, seen);

            // The value 2 occurs first at index 1 and last at index 3. With no match, both
            // searches return -1.
            Assert.Equal(1, items.FindIndex(i => i == 2));
            Assert.Equal(3, items.FindLastIndex(i => i == 2));
            Assert.Equal(-1, items.FindIndex(i => i == 9));
            Assert.Equal(-1, items.FindLastIndex(i => i == 9));

            Assert.Equal(new[] { "a" }, new[] { "a", null }.NotNull());
            // NotNullOrEmpty drops both the null and the empty string.
            Assert.Equal(new[] { "a" }, new[] { "a", null, "" }.NotNullOrEmpty());
            // An array already is an array and a List already is a list, so the same instance
            // comes back. A null source gives an empty result.
            Assert.Same(items, items.ToArrayIfNeeded());
            Assert.Empty(((IEnumerable<int>)null).ToArrayIfNeeded());
            Assert.Same(seen, seen.ToListIfNeeded());
            Assert.Empty(((IEnumerable<int>)null).ToListIfNeeded());
            // Called through the class name so that LINQ's own ToHashSet is not chosen. The
            // duplicate 2 collapses, leaving 1, 2, 3.
            Assert.Equal(new[] { 1, 2, 3 }, EnumerableExtensions.ToHashSet(items).OrderBy(i => i));

            var dictionary = new Dictionary<string, int>();
            // A second TryAdd with the same key returns false and keeps the first value, 1.
            Assert.True(dictionary.TryAdd("a", 1));
            Assert.False(dictionary.TryAdd("a", 2));
            Assert.Equal(1, dictionary["a"]);

            // Every occurrence of 2 is removed, not only the first.
            Assert.Equal(new[] { 1, 3 }, items.Except(2));
            Assert.Equal(new[] { 1, 3 }, items.WhereNot(i => i == 2));
            Assert.Equal(new[] { 5 }, EnumerableExtensions.Yield(5));
        }

        [Fact]
        public void StringToRGBIsOpaqueHexAndStable()
        {
            var color = StringToColorUtils.StringToRGB("Rock");
            // The output is #, an opaque FF alpha and six uppercase hex digits. The same input
            // gives the same colour, and null gives opaque black.
            Assert.Matches("^#FF[0-9A-F]{6}$", color);
            Assert.Equal(color, StringToColorUtils.StringToRGB("Rock"));
            Assert.Equal("#FF000000", StringToColorUtils.StringToRGB(null));
        }
    }
}
