using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Gluon.Schema
{
    /// <summary>
    /// Performs schema analysis for a <see cref="DatabaseContext"/>.
    /// </summary>
    public abstract class SchemaAnalyzer
    {
        /// <summary>
        /// May be null; no check is made here, and derived calls receive it as is.
        /// </summary>
        readonly DatabaseContext context;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="context">A parent database context.</param>
        protected SchemaAnalyzer(DatabaseContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Asynchronously returns a server-specific default database, if any.
        /// </summary>
        /// <param name="context">A parent database context instance.</param>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        protected abstract Task<SchemaDatabaseInfo> GetDefaultDatabaseAsync(DatabaseContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously returns database names on the server.
        /// </summary>
        /// <param name="context">A parent database context instance.</param>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        protected abstract Task<IList<SchemaDatabaseInfo>> GetDatabasesAsync(DatabaseContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves a list of all user tables in given database.
        /// </summary>
        /// <param name="context">A database context instance.</param>
        /// <param name="database">A <see cref="SchemaDatabase"/> object on which to operate.</param>
        /// <param name="includeSystemObjects"><see langword="true"/> to include system (catalog) objects.</param>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        protected abstract Task<IList<SchemaTable>> GetTablesAsync(DatabaseContext context, SchemaDatabaseInfo database, bool includeSystemObjects, CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves a list of all user views in given database.
        /// </summary>
        /// <param name="context">A database context instance.</param>
        /// <param name="database">A <see cref="SchemaDatabase"/> object on which to operate.</param>
        /// <param name="includeSystemObjects"><see langword="true"/> to include system (catalog) objects.</param>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        protected abstract Task<IList<SchemaView>> GetViewsAsync(DatabaseContext context, SchemaDatabaseInfo database, bool includeSystemObjects, CancellationToken cancellationToken);

        /// <summary>
        /// Retrieves a list of all functions in given database.
        /// </summary>
        /// <param name="context">A database context instance.</param>
        /// <param name="database">A <see cref="SchemaDatabase"/> object on which to operate.</param>
        /// <param name="includeSystemObjects"><see langword="true"/> to include system (catalog) objects.</param>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        protected abstract Task<IList<SchemaFunction>> GetFunctionsAsync(DatabaseContext context, SchemaDatabaseInfo database, bool includeSystemObjects, CancellationToken cancellationToken);

        /// <summary>
        /// Determines whether the specified name is qualified with schema or not.
        /// </summary>
        /// <param name="name">The name to test.</param>
        /// <returns><see langword="true"/> if name is qualified, otherwise <see langword="false"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null"/>.</exception>
        public virtual bool IsQualifiedName(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            // Any dot counts, so a name with a dot inside quotes is also treated as qualified.
            return name.IndexOf('.') != -1;
        }

        /// <summary>
        /// Asynchronously returns a server-specific default database, if any.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        /// <returns>The schema database.</returns>
        public Task<SchemaDatabaseInfo> GetDefaultDatabaseAsync(CancellationToken cancellationToken = default)
        {
            return GetDefaultDatabaseAsync(context, cancellationToken);
        }

        /// <summary>
        /// Asynchronously returns database names on the server.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        /// <returns>The schema database.</returns>
        public Task<IList<SchemaDatabaseInfo>> GetDatabases(CancellationToken cancellationToken = default)
        {
            return GetDatabasesAsync(context, cancellationToken);
        }

        /// <summary>
        /// Asynchronously loads given tables.
        /// </summary>
        /// <param name="includeSystemObjects"><see langword="true"/> if system objects are included.</param>
        /// <param name="cancellationToken">A cancellation token for this operation.</param>
        /// <returns>The schema database.</returns>
        public async Task<SchemaDatabase> LoadSchemaAsync(bool includeSystemObjects = false, CancellationToken cancellationToken = default)
        {
            // The default database is used both for querying tables and for the result's name; a
            // null result makes SchemaDatabase throw.
            var database = await GetDefaultDatabaseAsync(context, cancellationToken);
            var info = database;

            var tables = await GetTablesAsync(context, database, includeSystemObjects, cancellationToken);
            var views = await GetViewsAsync(context, database, includeSystemObjects, cancellationToken);
            var functions = await GetFunctionsAsync(context, database, includeSystemObjects, cancellationToken);

            // Tables, views and functions are loaded into the returned schema.
            return new SchemaDatabase(info, tables, views, functions);
        }

    }
}
