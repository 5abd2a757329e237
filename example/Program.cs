using System;
using BelsaTra.Utils;

namespace Example
{
    /// <summary>
    /// Sorts the words given on the command line in a SortedCollectionTs and prints its bindable
    /// list after the update.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var words = new SortedCollectionTs<string>(StringComparer.CurrentCulture);
            var list = words.ObservableList;
            words.Add(args);
            words.UpdateObservableList();

            foreach (var word in list)
            {
                Console.WriteLine(word);
            }
        }
    }
}
