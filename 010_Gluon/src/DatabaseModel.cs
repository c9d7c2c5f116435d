using System;
using System.Collections.Generic;
using Gluon.Model;

namespace Gluon
{
    /// <summary>
    ///     An object providing metadata about a concrete database structure
    /// </summary>
    public interface IModel
    {
        /// <summary>
        /// Get the <see cref="MetaEntity"/> bound to an entity type
        /// </summary>
        /// <param name="entityType">The type whose mapping we whan to get</param>
        /// <returns>Instance of <see cref="MetaEntity"/></returns>
        MetaEntity GetMetaEntity(Type entityType);

        /// <summary>
        /// Get an <see cref="IEntityManager{TEntity}"/>
        /// </summary>
        /// <typeparam name="TEntity">Entity type handled by the entity manager</typeparam>
        /// <returns>Instance of <see cref="IEntityManager{TEntity}"/></returns>
        IEntityManager<TEntity> GetEntityManager<TEntity>();
    }
}

namespace Gluon.Model
{
    /// <summary>
    /// A builder for describing persistence of entity types using a <see cref="MetaEntity"/>
    /// </summary>
    public interface IMetaEntityBuilder
    {
        /// <summary>
        /// Build a <see cref="MetaEntity"/>
        /// </summary>
        MetaEntity Build(ModelBuildOptions options);
    }

    /// <summary>
    /// A builder for describing model of builders of <see cref="MetaEntity"/>
    /// </summary>
    public interface IModelBuilder
    {
        /// <summary>
        /// Get a sequence of <see cref="IEntityManager"/>s
        /// </summary>
        /// <param name="options">Extra options for customization</param>
        IEnumerable<IEntityManager> GetEntityManagers(ModelBuildOptions options);

        /// <summary>
        /// Build an <see cref="IModel"/>
        /// </summary>
        /// <param name="options">Extra options for customization</param>
        /// <returns>Instance of <see cref="IModel"/></returns>
        IModel Build(ModelBuildOptions options);
    }
}
