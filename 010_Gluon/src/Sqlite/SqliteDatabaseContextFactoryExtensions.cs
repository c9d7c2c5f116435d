using System;
using Gluon.Sqlite;

namespace Gluon
{
	public static class SqliteDatabaseContextFactoryExtensions
	{
		/// <summary>
		/// Uses SQLite with the given connection string and the SQLite property adapters.
		/// </summary>
		public static DatabaseContextFactory<TContext> UseSqlite<TContext>(this DatabaseContextFactory<TContext> factory, string connectionString) where TContext : DatabaseContext
		{
			if (factory == null)
				throw new ArgumentNullException(nameof(factory));

			factory.BuildOptions.PropertyAdapterRepository = SqlitePropertyAdapterRepository.CreateDefaultPropertyAdapterRepository();
			return factory.SetDatabaseBackend(new SqliteDatabaseBackend()).SetConnectionString(connectionString);
		}
	}
}
