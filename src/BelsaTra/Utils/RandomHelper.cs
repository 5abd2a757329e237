/*
 * Shuffles a list in place with the Fisher–Yates method, so every ordering is equally likely;
 * lists of zero or one item stay unchanged.
 */
using System;
using System.Collections.Generic;

namespace BelsaTra.Utils
{
    public static class RandomHelper
    {
        public static void Shuffle<T>(this Random r, IList<T> list)
        {
            var n = list.Count;
            while (n > 1)
            {
                n--;
                var k = r.Next(n + 1);
                var tmp = list[k];
                list[k] = list[n];
                list[n] = tmp;
            }
        }
    }
}
