/*
 * Splits a sequence lazily into consecutive chunks of a given size. Each full chunk is a new array
 * and a final partial chunk is trimmed with Take; for example, five items with size 2 give chunks
 * of 2, 2 and 1.
 */
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer4.Utilities
{
  public static class EnumerableHelper
  {
    public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int size)
    {
      TSource[] bucket = null;
      int count = 0;

      foreach (var item in source)
      {
        if (bucket == null)
          bucket = new TSource[size];

        bucket[count++] = item;

        if (count != size)
          continue;

        yield return bucket;

        bucket = null;
        count = 0;
      }

      if (bucket != null && count > 0)
        yield return bucket.Take(count);
    }
  }
}
