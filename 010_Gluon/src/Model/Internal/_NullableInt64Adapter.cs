/*
 * Reads a nullable long, returning null for database NULL rather than 0, and otherwise delegating
 * to Int64Adapter.ReadValue. It writes null as DBNull in an Int64 parameter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{long}"/>
	/// </summary>
	public sealed class NullableInt64Adapter: IPropertyAdapter<long?> {

		public Type PropertyType => typeof(long?);

		public long? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : Int64Adapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Int64;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
