/*
 * Empties a concurrent queue by dequeuing until TryDequeue fails, discarding each item.
 */
using System.Collections.Concurrent;

namespace DalteNo.Utilities
{
  public static class ConcurrentQueueExtensions
  {
    public static void ClearByDequeuing<T>( this ConcurrentQueue<T> dictionary )
    {
      while ( dictionary.TryDequeue( out T outValue ) )
      {
            }
    }
  }
}
