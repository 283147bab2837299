using System;
using System.Collections.Generic;
using System.Linq;
namespace DalteNo.Utilities
{
    public static class CollectionUtil
    {
        /// <summary>
        /// SequenceEqual compares the num of elements as well
        /// This method compares if item in each array at each index is the same.
        /// Makes syntax for iterating though two arrays and testin wether the elements are the same 
        /// way easier.
        /// </summary>
        public static bool IsSameList<T>(this IList<T> first, IList<T> second)
        {
            if (first == null && second == null)
            {
                return true;
            }
            if (first == null || second == null)
            {
                return false;
            }
            // Two empty lists are equal; SequenceEqual would also return true here.
            if (first.Count == 0 && second.Count == 0) {
                return true;
            }
            // Compares count and each item at each index with the default equality comparer, so
            // order matters.
            return first.SequenceEqual(second);
            
        }
    }
}
