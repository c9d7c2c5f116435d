using System;
using System.Collections.Generic;
using System.Linq;
using Gluon.Model;

namespace Gluon.Extensions
{
    /// <summary>
    /// Helper extensions for <see cref="DatabaseContext" />.
    /// </summary>
    public static class DatabaseContextExtensions
    {
        /// <summary>
        /// Get an <see cref="IEntityManager{T}" /> in the specified <see cref="DatabaseContext"/>.
        /// </summary>
        /// <typeparam name="T">Type of mapped entity</typeparam>
        /// <param name="context">context owner of the model where to search an <see cref="IEntityManager{T}"/></param>
        /// <returns>An instance of <see cref="IEntityManager{T}" /> or null if not found</returns>
        public static IEntityManager<T> GetEntityManager<T>(this DatabaseContext context)
            where T : new() => context == null ? throw new ArgumentNullException(nameof(context)) : context.Model.GetEntityManager<T>();

        /// <summary>
        /// Get an <see cref="IEntityManager{T}" /> in the specified <see cref="DatabaseContext"/>.
        /// </summary>
        /// <typeparam name="T">Type of mapped entity</typeparam>
        /// <param name="context">context owner of the model where to search an <see cref="IEntityManager{T}"/></param>
        /// <returns>An instance of <see cref="IEntityManager{T}" /></returns>
        /// <exception cref="ModelException">If the entity manager has not been found</exception>
        public static IEntityManager<T> GetRequiredEntityManager<T>(this DatabaseContext context)
            where T : new() =>
            context.GetEntityManager<T>() ?? throw new ModelException("Cannot find an entity manager for type " + typeof(T));

        /// <summary>
        /// Get the backend name for the table mapped from a type
        /// </summary>
        /// <typeparam name="T">Type of mapped entity</typeparam>
        /// <param name="context">context owner of the model where to search an <see cref="IEntityManager{T}"/></param>
        /// <returns>The table name</returns>
        public static string GetTable<T>(this DatabaseContext context)
            where T : new() => context == null ? throw new ArgumentNullException(nameof(context)) : context.GetRequiredEntityManager<T>().GetMeta().BackendName;

        /// <summary>
        /// Get the column name for a type property
        /// </summary>
        /// <typeparam name="T">Type of mapped entity</typeparam>
        /// <param name="context">context owner of the model where to search an <see cref="IEntityManager{T}"/></param>
        /// <param name="propertyName">The name of the property for which we want the column name</param>
        /// <returns>The column name</returns>
        public static string GetColumn<T>(this DatabaseContext context, string propertyName)
            where T : new()
        {
            // Checked eagerly because the method returns a value rather than a deferred sequence.
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));

            // Throws ModelException when T is unmapped, but an unknown property name only gives
            // null.
            MetaProperty? property = context.GetRequiredEntityManager<T>().GetMeta().GetProperty(propertyName);
            // Null here means the property is not mapped on T.
            return property?.BackendName;
        }

        /// <summary>
        /// Get the current column names for a type
        /// </summary>
        /// <typeparam name="T">Type of mapped entity</typeparam>
        /// <param name="context">context owner of the model where to search an <see cref="IEntityManager{T}"/></param>
        /// <returns>The column names</returns>
        public static IEnumerable<string> GetColumns<T>(this DatabaseContext context)
            where T : new() => context.GetColumns<T>(null);

        /// <summary>
        /// Get the current column names for a type
        /// </summary>
        /// <typeparam name="T">Type of mapped entity</typeparam>
        /// <param name="context">context owner of the model where to search an <see cref="IEntityManager{T}"/></param>
        /// <param name="properties">Name of properties for which we want columns</param>
        /// <returns>The column names</returns>
        public static IEnumerable<string> GetColumns<T>(this DatabaseContext context, IEnumerable<string>? properties)
            where T : new()
        {
            // This throws at call time; the projection below is deferred and runs only when the
            // caller enumerates.
            if (context == null) throw new ArgumentNullException(nameof(context));

            MetaEntity meta = context.GetRequiredEntityManager<T>().GetMeta();

            // Explicit names keep the caller's order and duplicates; an unknown name may give a
            // null property, which would fail in the filter below during enumeration.
            IEnumerable<MetaProperty> p = properties == null ? meta.GetPersistentProperties() : properties.Select(x => meta.GetProperty(x));

            // Primary key columns are always left out, even when named explicitly, so the result
            // suits SET or INSERT lists that skip the key.
            return p.Where(x => !x.IsPrimaryKey)
                .Select(x => x.BackendName);
        }
    }
}
