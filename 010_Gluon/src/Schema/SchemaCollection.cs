using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Gluon.Schema
{
    /// <summary>
    /// Provides read-only collection of schema objects.
    /// </summary>
    /// <seealso cref="System.Collections.Generic.IEnumerable{T}" />
    /// <typeparam name="T">The type of the items.</typeparam>
    public class SchemaCollection<T> : IReadOnlyList<T> where T : SchemaElement
    {
        readonly IReadOnlyList<T> elements;

        /// <summary>
        /// Used only for the shared Empty instance, where elements stays null; every member below
        /// handles that case.
        /// </summary>
        SchemaCollection()
        { }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="elements">The elements.</param>
        /// <exception cref="ArgumentNullException"><paramref name="elements"/> is <see langword="null"/>.</exception>
        public SchemaCollection(IEnumerable<T> elements)
        {
            if (elements == null)
                throw new ArgumentNullException(nameof(elements));

            // Copied into an array, so later changes to the source sequence are not seen.
            this.elements = elements.ToArray();
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="elements">The elements.</param>
        /// <exception cref="ArgumentNullException"><paramref name="elements"/> is <see langword="null"/>.</exception>
        public SchemaCollection(IReadOnlyList<T> elements)
        {
            if (elements == null)
                throw new ArgumentNullException(nameof(elements));

            // The list is kept by reference, not copied, so changes made through the caller's list
            // show up here.
            this.elements = elements;
        }

        /// <summary>
        /// Gets the number of elements in the collection.
        /// </summary>
        public int Count
        {
            get {
                if (elements == null) return 0;
                return elements.Count;
            }
        }

        /// <summary>
        /// Gets the <typeparamref name="T"/> at the specified index.
        /// </summary>
        /// <value>
        /// The <typeparamref name="T"/>.
        /// </value>
        /// <param name="index">The index.</param>
        public T this[int index]
        {
            get {
                if (elements == null)
                    throw new IndexOutOfRangeException("Index was outside the bounds of the array.");
                return elements[index];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            if (elements == null)
                return Enumerable.Empty<T>().GetEnumerator();

            return elements.GetEnumerator();
        }

        /// <summary>
        /// Gets an empty collection instance.
        /// </summary>
        /// <value>
        /// The empty collection instance.
        /// </value>
        public static SchemaCollection<T> Empty => emptyCollection.Value;

        /// <summary>
        /// One shared empty instance per T, created on first use in a thread-safe way.
        /// </summary>
        static readonly Lazy<SchemaCollection<T>> emptyCollection = new Lazy<SchemaCollection<T>>(() => new SchemaCollection<T>());
    }

    /// <summary>
    /// Helper class for <see cref="SchemaCollection{T}"/>.
    /// </summary>
    public static class SchemaCollection
    {
        /// <summary>
        /// Create a new instance, or returns an empty instance if <paramref name="elements"/> is <see langword="null"/>.
        /// </summary>
        /// <typeparam name="T">The type of the items.</typeparam>
        /// <param name="elements">The elements.</param>
        public static SchemaCollection<T> Create<T>(IEnumerable<T> elements) where T : SchemaElement
        {
            // Null input gives the shared empty instance instead of an exception.
            if (elements == null)
                return SchemaCollection<T>.Empty;
            return new SchemaCollection<T>(elements);
        }

        /// <summary>
        /// Create a new instance, or returns an empty instance if <paramref name="elements"/> is <see langword="null"/>.
        /// </summary>
        /// <typeparam name="T">The type of the items.</typeparam>
        /// <param name="elements">The elements.</param>
        public static SchemaCollection<T> Create<T>(IReadOnlyList<T> elements) where T : SchemaElement
        {
            if (elements == null)
                return SchemaCollection<T>.Empty;
            return new SchemaCollection<T>(elements);
        }
    }
}
