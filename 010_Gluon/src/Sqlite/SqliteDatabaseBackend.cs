using System;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Gluon.Sqlite
{
	/// <summary>
	/// SQLite engine adapter on Microsoft.Data.Sqlite.
	/// </summary>
	public class SqliteDatabaseBackend : DatabaseBackend
	{
		/// <summary>
		/// Generated keys are read back with last_insert_rowid() on the same connection.
		/// </summary>
		public override DatabaseBackendFeatures Features => DatabaseBackendFeatures.SupportsLastRowIdClause;

		public override DbConnection CreateConnection(string connectionString)
		{
			return new SqliteConnection(connectionString);
		}

		/// <summary>
		/// Maps a declared column type to a CLR type with SQLite's type affinity rules.
		/// </summary>
		public override bool TryGetType(string dbType, bool isnullable, out TypeInfo type)
		{
			var name = (dbType ?? "").ToUpperInvariant();
			Type clrType;
			if (name.Contains("INT"))
				clrType = typeof(long);
			else if (name.Contains("CHAR") || name.Contains("CLOB") || name.Contains("TEXT"))
				clrType = typeof(string);
			else if (name.Length == 0 || name.Contains("BLOB"))
				clrType = typeof(byte[]);
			else if (name.Contains("REAL") || name.Contains("FLOA") || name.Contains("DOUB"))
				clrType = typeof(double);
			else
				clrType = typeof(decimal);

			if (isnullable && clrType.IsValueType)
				clrType = typeof(Nullable<>).MakeGenericType(clrType);
			type = clrType.GetTypeInfo();
			return true;
		}

		public override bool IsNumericType(string dbType)
		{
			return TryGetType(dbType, false, out var type) && type.AsType() != typeof(string) && type.AsType() != typeof(byte[]);
		}

		/// <summary>
		/// Quotes each part of a dotted name ("schema.table", "alias.column") on its own.
		/// </summary>
		public override string QuoteTableName(string tableName)
		{
			if (tableName == null)
				throw new ArgumentNullException(nameof(tableName));

			return string.Join(".", tableName.Split('.').Select(part => "\"" + part.Replace("\"", "\"\"") + "\""));
		}

		public override string QuoteColumnName(string columnName)
		{
			return QuoteTableName(columnName);
		}

		/// <summary>
		/// Gives names such as @p0 or @pk0, usable verbatim in the SQL text.
		/// </summary>
		public override string GetParameterName(int index, string baseName = "p")
		{
			return "@" + baseName + index;
		}

		public override string GetLastRowIdClause(string tableName, string columnName)
		{
			return QuoteColumnName(columnName) + " = last_insert_rowid()";
		}
	}
}
