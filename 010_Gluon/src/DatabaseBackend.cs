using System;
using System.Data.Common;
using System.Reflection;

namespace Gluon
{
	/// <summary>
	/// Base for engine adapters: connections, type mapping, name quoting and parameter naming.
	/// </summary>
	public abstract class DatabaseBackend
	{
		public abstract DatabaseBackendFeatures Features { get; }

		public abstract DbConnection CreateConnection(string connectionString);

		public abstract bool TryGetType(string dbType, bool isnullable, out TypeInfo type);

		public abstract bool IsNumericType(string dbType);

		public abstract string QuoteTableName(string tableName);

		public abstract string QuoteColumnName(string columnName);

		public abstract string GetParameterName(int index, string baseName = "p");

		public abstract string GetLastRowIdClause(string tableName, string columnName);

		/// <summary>
		/// Checks whether a type can be trivially converted to a database type.
		/// </summary>
		/// <param name="type">CAN NOT BE NULL</param>
		/// <returns>Whether we can just use a string-ified version of the type as a database type</returns>
		public virtual bool IsPrimitiveType(Type type)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			// A generic type is unwrapped only when it is Nullable; other generics such as lists
			// fall through and fail the check below.
			if (type.GetTypeInfo().IsGenericType)
			{
				Type genericType = Nullable.GetUnderlyingType(type);
				if (genericType != null)
					// Nullable types are primitive if their real type parameters are primitive
					type = genericType;
			}
			else if (type.IsArray)
			{
				// Arrays count as primitive when their element type does, so int[] and string[]
				// pass; nested arrays recurse further.
				return IsPrimitiveType(type.GetElementType());
			}

			// The primitive test covers int, bool, double and similar types; string, decimal,
			// DateTime, TimeSpan and Guid are not primitive in .NET, so they are listed
			// explicitly.
			return type.GetTypeInfo().IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);
		}

		public virtual DbParameter CreateParameter(DbCommand command, string name)
		{
			if (command == null)
				throw new ArgumentNullException(nameof(command));

			var parameter = command.CreateParameter();
			parameter.ParameterName = name;
			return parameter;
		}

		public virtual string PrettyPrint(string query)
		{
			return query;
		}
	}

	internal static class DatabaseBackendExtensions
	{
		public static DbParameter CreateParameter(this DatabaseBackend databaseBackend, DbCommand command, string name, object value)
		{
			if (databaseBackend == null)
				throw new ArgumentNullException(nameof(databaseBackend));
			if (command == null)
				throw new ArgumentNullException(nameof(command));
			if (name == null)
				throw new ArgumentNullException(nameof(name));

			var parameter = databaseBackend.CreateParameter(command, name);
			// A null value becomes DBNull, because ADO.NET providers send DBNull as SQL NULL.
			parameter.Value = value ?? DBNull.Value;
			return parameter;
		}
	}
}
