using System.Collections;

namespace BelsaTra.Utils
{
    /// <summary>
    /// Bulk changes on a collection whose item type the caller does not know; items of another
    /// type are skipped by the implementations.
    /// </summary>
    public interface IRangeCollection
    {
        void AddRange(IEnumerable items);

        void RemoveRange(IEnumerable items);

        void SetAll(IEnumerable items);
    }
}
