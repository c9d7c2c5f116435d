using System;
using System.Collections.Generic;
using System.Data;
using Gluon.Model;

namespace Gluon
{
    /// <summary>
    ///     Manager for generic access to database mapped to types
    /// </summary>
    /// <typeparam name="TEntity">type handled by this manager</typeparam>
    /// <remarks>
    ///     <ul>
    ///         <li>Backend = the database server engine</li>
    ///         <li><see cref="IConnectionManager" /> = the abstraction for obtaining connections from the backend</li>
    ///         <li><see cref="IDbCommand" /> = the abstraction for managing interaction with the <see cref="IConnectionManager" /></li>
    ///         <li><see cref="IDataRecord" /> = the abstraction for obtaining data from the result of a <see cref="IDbCommand" /> execution</li>
    /// </ul>
    /// </remarks>
    public interface IEntityManager<TEntity> : IEntityManager
    {
        /// <summary>
        /// Create an empty instance of an entity
        /// </summary>
        /// <returns>Instance of <typeparamref name="TEntity"/></returns>
        /// <remarks>
        /// This method may fail with an exception is unable to build a proper instance
        /// (for example, when non-db settable properties are
        /// configured to minimise access to the <see cref="DatabaseContext"/>).
        /// </remarks>
        TEntity CreateInstance();

        /// <summary>
        /// Create an instance of <typeparamref name="TEntity"/> populated with data present in an <see cref="IDataRecord" />
        /// </summary>
        /// <param name="pc">The context needed for the type's constructors</param>
        /// <param name="record">A record which has been advanced to the row data need to populate an instance</param>
        /// <param name="columns">Column names in record</param>
        /// <returns>An instance of <typeparamref name="TEntity"/></returns>
        TEntity CreateInstance(DatabaseContext pc, IDataReader record, IReadOnlyList<string> columns);

        /// <summary>
        /// Populate instance of <typeparamref name="TEntity"/> with data present in an <see cref="IDataRecord" />
        /// </summary>
        /// <param name="instance">The instance to populate</param>
        /// <param name="pc">The context needed for the type's constructors</param>
        /// <param name="record">A record which has been advanced to the row data need to populate an instance</param>
        /// <param name="columns">Columns the are expected to be retrieved from<paramref name="record"/></param>
        void UpdateInstance(TEntity instance, DatabaseContext pc, IDataReader record, IReadOnlyList<string> columns);

        /// <summary>
        /// Get a function to record into an instance of <typeparamref name="TEntity"/>
        /// </summary>
        /// <param name="columns">Expected columns from the record passed to the function</param>
        /// <returns>A function that creates&amp;populate instances of <typeparamref name="TEntity"/></returns>
        Func<DatabaseContext, IDataReader, TEntity> GetInstanceCreator(IReadOnlyList<string> columns);
    }

    /// <summary>
    /// Non-generic entity manager for abstract use of an entity manager
    /// </summary>
    public interface IEntityManager
    {
        /// <summary>
        /// Gets the meta model for this entity
        /// </summary>
        /// <returns>Returns the <see cref="MetaEntity"/> that describes the Model of this entity</returns>
        MetaEntity GetMeta();
    }
}
