using Gluon.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gluon
{
    /// <summary>
    /// Provides a set of <see cref="IModel"/> instances that will be queried if any instance has the entity registered.
    /// </summary>
    /// <seealso cref="IModel" />
    public class ModelSet : IModel
    {
        /// <summary>
        /// Order matters: lookups return the result from the first model that knows the type.
        /// </summary>
        readonly IModel[] models;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="models">An enumeration of <see cref="IModel"/> instances to query.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="models"/>
        /// </exception>
        public ModelSet(IEnumerable<IModel> models)
        {
            if (models == null)
                throw new ArgumentNullException(nameof(models));

            // Snapshot of the sequence, so later changes to the caller's collection do not affect
            // this set.
            this.models = models.ToArray();
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="models">An array of <see cref="IModel"/> instances to query.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="models"/>
        /// </exception>
        public ModelSet(params IModel[] models)
        {
            if (models == null)
                throw new ArgumentNullException(nameof(models));

            // The array is kept as given, not copied, so later changes by the caller to its
            // elements are visible here.
            this.models = models;
        }

        /// <summary>
        /// Returns a meta entity object for given type, if found.
        /// </summary>
        /// <param name="entityType">Entity type to find.</param>
        /// <returns>A meta-entity object, if entity type exists in this model.</returns>
        public MetaEntity GetMetaEntity(Type entityType)
        {
            foreach (var model in models)
            {
                // A null result means this model does not know the type; the search goes on to the
                // next model.
                var meta = model.GetMetaEntity(entityType);
                if (meta != null)
                    return meta;
            }
            // Null, not an exception, when no model knows the type.
            return null;
        } 

        /// <summary>
        /// Gets an entity manager by type.
        /// </summary>
        /// <typeparam name="TEntity">Marshalled type.</typeparam>
        /// <returns>Associated <see cref="IEntityManager"/> instance.</returns>
        public IEntityManager<TEntity> GetEntityManager<TEntity>()
        {
            foreach (var model in models)
            {
                var manager = model.GetEntityManager<TEntity>();
                if (manager != null)
                    return manager;
            }

            // Null when no model has a manager for TEntity.
            return null;
        }
    }
}
