using System.Collections.Generic;

namespace Cyvelio
{
    public static class StringCollectionExtensions
    {
        /// <summary>
        /// Extension form of string.IsNullOrEmpty, so it can be called on a null reference.
        /// </summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Checks whether a <see cref="ICollection{T}"/> is null or has no elements.
        /// </summary>
        /// <typeparam name="T">Collection Element Type</typeparam>
        /// <param name="collection">Instance from <see cref="ICollection{T}"/></param>
        /// <returns>True if the collection is null or the collection count is zero</returns>
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            // Only Count is read, so no enumeration happens.
            return collection == null || collection.Count == 0;
        }
    }
}
