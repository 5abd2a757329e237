/*
 * Adds small sequence and dictionary helpers, most of them thin wrappers over LINQ queries. The
 * conversion helpers return an empty array, list or set when given null, and ForEach does nothing
 * on a null sequence. FindIndex, FindLastIndex and Shuffle enumerate the source themselves, while
 * NotNull, WhereNot and Except return deferred LINQ queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Collections.Generic
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            if (enumerable == null)
                return;
            // A null action still enumerates the whole sequence but invokes nothing.
            foreach (var item in enumerable)
                if (action != null)
                    action(item);
        }

        public static int FindIndex<T>(this IEnumerable<T> enumerable, Predicate<T> predicate)
        {
            int index = 0;
            foreach (var item in enumerable)
            {
                if (predicate(item))
                    return index;
                ++index;
            }

            return -1;
        }

        public static int FindLastIndex<T>(this IEnumerable<T> enumerable, Predicate<T> predicate)
        {
            // The source is enumerated twice, once by Count and once by Reverse; for four items
            // the first candidate checked is the last one, at index 3, and the index falls as
            // earlier items are tried.
            int index = enumerable.Count() - 1;
            foreach (var item in enumerable.Reverse())
            {
                if (predicate(item))
                    return index;
                --index;
            }

            return -1;
        }

        /// <summary>
        /// Runs lazily: the copy is made on the first MoveNext, and each step picks one of the i
        /// items left and removes it, so every item appears exactly once. A negative seed uses an
        /// unseeded Random; a seed of zero or more repeats the same order.
        /// </summary>
        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> collection, int seed = -1)
        {
            List<T> list = new List<T>(collection);

            Random randomizer = seed < 0 ? new Random() : new Random(seed);
            for (int i = list.Count; i > 0; i--)
            {
                int r = randomizer.Next(0, i);
                yield return list[r];
                list.RemoveAt(r);
            }
        }

        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> enumerable) where T : class
        {
            return enumerable.Where(i => i != null);
        }

        public static IEnumerable<string> NotNullOrEmpty(this IEnumerable<string> enumerable)
        {
            return enumerable.Where(i => !string.IsNullOrEmpty(i));
        }

        public static IEnumerable<T> Yield<T>(T item)
        {
            yield return item;
        }

        public static T[] ToArrayIfNeeded<T>(this IEnumerable<T> enumerable)
        {
            // An array input is returned as the same instance, not copied, so changes to the
            // result change the caller's array; null becomes an empty array.
            return (enumerable is T[] ? (T[])enumerable : enumerable != null ? enumerable.ToArray() : null) ?? new T[0];
        }

        public static List<T> ToListIfNeeded<T>(this IEnumerable<T> enumerable)
        {
            return (enumerable is List<T> ? (List<T>)enumerable : enumerable != null ? enumerable.ToList() : null) ?? new List<T>();
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> enumerable)
        {
            return new HashSet<T>(enumerable ?? new List<T>());
        }

        /// <summary>
        /// When the key is present the existing value is left unchanged and false is returned.
        /// </summary>
        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
                return true;
            }

            return false;
        }

        public static IEnumerable<T> Except<T>(this IEnumerable<T> enumerable, params T[] items)
        {
            // The cast binds the call to Enumerable.Except instead of this params overload; like
            // that method, the result holds distinct values only.
            return enumerable.Except((IEnumerable<T>)items);
        }

        public static IEnumerable<T> WhereNot<T>(this IEnumerable<T> enumerable, Predicate<T> predicate)
        {
            return enumerable.Where(i => !predicate(i));
        }
    }
}
