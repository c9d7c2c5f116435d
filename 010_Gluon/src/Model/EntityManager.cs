/*
 * Maps data-reader rows onto TEntity objects using the backend names in a MetaEntity. Every read
 * first turns the column list into a projector array whose slot i holds the property for column i;
 * each non-null slot then takes its value from record ordinal i. GetInstanceCreator resolves the
 * projector once and reuses it in every call of the returned delegate, while UpdateInstance
 * resolves it again on each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Gluon.Model
{
    /// <summary>
    /// An (usually backend generated) instance manager for entities of type <typeparamref name="TEntity"/>.
    /// </summary>
    public class EntityManager<TEntity> : IEntityManager<TEntity> where TEntity : new()
    {
        private readonly MetaEntity meta;


        /// <summary>
        /// Instantiates a new <see cref="EntityManager{TEntity}"/>.
        /// </summary>
        /// <param name="meta">The metadata to use for translating from relational backend to entities.</param>
        /// <exception cref="ArgumentException">Thrown when the <paramref name="meta"/> and <typeparamref name="TEntity"/> doesn't agree.</exception>
        public EntityManager(MetaEntity meta)
        {
            // Rejects metadata describing another type, so one type's properties are never applied
            // to instances of a different TEntity.
            if (meta.EntityType != typeof(TEntity))
                throw new ArgumentException("Trying to use metadata from the wrong type " + meta.EntityType);

            this.meta = meta;
        }


        /// <inheritdoc/>
        public MetaEntity GetMeta() => meta;

        /// <inheritdoc/>
        public TEntity CreateInstance()
        {
            return new TEntity();
        }

        /// <inheritdoc/>
        public TEntity CreateInstance(DatabaseContext pc, IDataReader record, IReadOnlyList<string> columns)
        {
            var instance = new TEntity();

            UpdateInstance(instance, pc, record, columns);

            return instance;
        }

        /// <inheritdoc/>
        public void UpdateInstance(TEntity instance, DatabaseContext pc, IDataReader record, IReadOnlyList<string> columns)
        {
            var projector = CreateProjector(columns);

            for (int i = 0; i < projector.Length; i++)
            {
                // A null slot is a column with no matching property, left only when missing
                // properties are ignored; the loop index doubles as the reader ordinal.
                projector[i]?.SetValue(instance, pc, record, i);
            }
        }

        /// <inheritdoc/>
        public Func<DatabaseContext, IDataReader, TEntity> GetInstanceCreator(IReadOnlyList<string> columns)
        {
            // Resolved once, outside the delegate, so column lookups are not repeated for every
            // row.
            var projector = CreateProjector(columns);

            return (pc, record) =>
            {
                var instance = new TEntity();

                for (int i = 0; i < projector.Length; i++)
                {
                    projector[i]?.SetValue(instance, pc, record, i);
                }

                return instance;
            };
        }


        private MetaProperty[] CreateProjector(IReadOnlyList<string> columns)
        {
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));
            
            // One slot per column keeps slot i aligned with reader ordinal i.
            var projector = new MetaProperty[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                var prop = meta.GetPropertyByBackendName(column);
                
                // Example: columns ["id","extra"] with no property backed by "extra" give [idProp,
                // null] when missing properties are ignored, otherwise a ModelException naming
                // 'extra'.
                if (prop == null &&  !meta.IgnoreMissingProperties)
                    throw new ModelException($"no property for column '{column}' in type {meta.EntityType}");
            
                projector[i] = prop;
            }

            return projector;
        }
    }
}
