using Gluon.Model;

namespace Gluon.Sqlite
{
	/// <summary>
	/// Property adapters for SQLite, whose values come back as Int64, Double, String or byte[].
	/// </summary>
	public static class SqlitePropertyAdapterRepository
	{
		public static IPropertyAdapterRepository CreateDefaultPropertyAdapterRepository()
		{
			return new PropertyAdapterRepository(PropertyAdapterRepository.DefaultPropertyAdaptersList);
		}
	}
}
