/*
 * Adds a lazy Batch extension that splits a sequence into consecutive groups of at most size
 * items.
 */
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer4.Utilities
{
    public static class EnumerableHelper
    {
        // partitions into batches of at most the given size
        public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(
            this IEnumerable<TSource> source, int size)
        {
            TSource[] bucket = null;
            var count = 0;

            foreach (var item in source)
            {
                if (bucket == null)
                {
                    bucket = new TSource[size];
                }

                // size must be at least 1; with 0, the first item indexes past an empty array and
                // throws.
                bucket[count++] = item;
                if (count != size)
                {
                    continue;
                }

                yield return bucket;

                // A new array is started for each batch, so batches already yielded stay
                // unchanged.
                bucket = null;
                count = 0;
            }

            // Return the last bucket with all remaining elements
            if (bucket != null && count > 0)
            {
                // The trailing partial array is trimmed to its filled items, e.g. five items with
                // size 2 yield [a,b], [c,d], then [e].
                yield return bucket.Take(count);
            }
        }
    }
}
