using System;
using System.Threading.Tasks;
using Gluon.Schema;

namespace Gluon
{
    /// <summary>
    /// Provides schema management for a <see cref="DatabaseContext" />.
    /// </summary>
    public abstract class SchemaManager
    {
        protected SchemaManager(DatabaseContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            Context = context;
        }

        /// <summary>
        /// A new analyzer is created for every LoadSchemaAsync call.
        /// </summary>
        protected abstract SchemaAnalyzer CreateSchemaAnalyzer();

        /// <summary>
        /// Gets the current database context instance.
        /// </summary>
        public DatabaseContext Context { get; }

        /// <summary>
        /// Asynchronously loads a schema database.
        /// </summary>
        /// <param name="includeSystemObjects"><see langword="true"/> to include system objects.</param>
        /// <returns>A task running that loads the schema database.</returns>
        public async Task<SchemaDatabase> LoadSchemaAsync(bool includeSystemObjects = false)
        {
            // No cancellation token is passed, so the load uses the analyzer's default token.
            return await CreateSchemaAnalyzer().LoadSchemaAsync(includeSystemObjects);
        }
    }
}
