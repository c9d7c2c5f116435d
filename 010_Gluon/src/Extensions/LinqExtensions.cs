using System;
using System.Collections.Generic;
using System.Linq;

namespace Gluon.Extensions
{
    /// <summary>
    /// Linq extensions
    /// </summary>
    public static class LinqExtensions
    {
        /// <summary>
        /// Materialize an <see cref="IEnumerable{T}" /> into an array avoiding creating an array when not needed.
        /// </summary>
        /// <typeparam name="T">Type of enumerated item</typeparam>
        /// <param name="enumerable">The source sequence</param>
        /// <returns>An array</returns>
        public static T[]? AsArray<T>(this IEnumerable<T>? enumerable)
        {
            if (enumerable == null)
                return null;

            // The caller's own array is returned, so later writes to the result change the source.
            if (enumerable is T[] array)
                return array;

            return enumerable.ToArray();
        }

        /// <summary>
        /// Materialize an <see cref="IEnumerable{T}" /> into a <see cref="List{T}" /> avoiding creating an inner list when not needed.
        /// </summary>
        /// <typeparam name="T">Type of enumerated item</typeparam>
        /// <param name="enumerable">The source sequence</param>
        /// <returns>A list</returns>
        public static IList<T>? AsList<T>(this IEnumerable<T>? enumerable)
        {
            if (enumerable == null)
                return null;

            // Read-only lists, such as arrays seen through IList, are copied so the caller can add
            // to the result.
            if (enumerable is IList<T> list && !list.IsReadOnly)
                return list;

            // A copy is taken, so the result no longer follows changes to the source.
            return enumerable.ToList();
        }

        /// <summary>
        /// Materialize an <see cref="IEnumerable{T}" /> into an <see cref="IReadOnlyList{T}" /> avoiding creating an inner array when not needed.
        /// </summary>
        /// <typeparam name="T">Type of enumerated item</typeparam>
        /// <param name="enumerable">The source sequence</param>
        /// <returns>A list</returns>
        public static IReadOnlyList<T>? AsReadOnlyList<T>(this IEnumerable<T>? enumerable)
        {
            if (enumerable == null)
                return null;
            // Any read-only list is returned as is, including a mutable List the caller may still
            // change.
            if (enumerable is IReadOnlyList<T> list)
                return list;
            // An array is enough here because the result is only read.
            return enumerable.ToArray();
        }
        /// <summary>
        /// Concatenate an enumerable with an element.
        /// </summary>
        /// <typeparam name="T">Type of enumerated item</typeparam>
        /// <param name="enumerable">The source sequence</param>
        /// <param name="element">The element to append at the end of the current sequence</param>
        /// <returns>A sequence made by the original enumerable and the provided element</returns>
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> enumerable, T element) =>
            enumerable == null ? throw new ArgumentNullException(nameof(enumerable)) : ConcatImpl(enumerable, element);

        private static IEnumerable<T> ConcatImpl<T>(IEnumerable<T> enumerable, T element)
        {
            foreach (T t in enumerable)
                yield return t;

            yield return element;
        }

        /// <summary>
        /// Returns the list index of the first element that satifies a predicate
        /// </summary>
        /// <typeparam name="T">Type of enumerable items</typeparam>
        /// <param name="enumerable">list to scan</param>
        /// <param name="predicate">predicate to act as a filter</param>
        /// <param name="startIndex">starting element for the scan</param>
        /// <returns>
        /// The required index (zero based) or -1 if no element satisfy the predicate
        /// </returns>
        public static int IndexOf<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate, int startIndex = 0)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));

            // Indices count from the start of the sequence even when startIndex skips elements, so
            // the result is an absolute position.
            var i = 0;
            using IEnumerator<T> e = enumerable.GetEnumerator();
            while (e.MoveNext())
            {
                // Elements before startIndex are still enumerated, just not tested; a negative
                // startIndex tests from the first element.
                if (i >= startIndex && predicate(e.Current))
                    return i;

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Gets the index in the <see cref="IList{T}"/> of the item.
        /// </summary>
        /// <param name="enumerable">List to work with.</param>
        /// <param name="element">Object to locate in the list.</param>
        /// <param name="startIndex">Index of the element from to start the scan for.</param>
        /// <returns>
        /// The index in the list of the instance or -1 if not exists in the list.
        /// </returns>
        public static int IndexOf<T>(this IEnumerable<T> enumerable, T element, int startIndex = 0)
        {
            // Static object.Equals treats two nulls as equal and never calls a method on a null
            // element; value types are boxed for each comparison.
            return enumerable.IndexOf(
                current => Equals(current, element),
                startIndex);
        }
    }
}
