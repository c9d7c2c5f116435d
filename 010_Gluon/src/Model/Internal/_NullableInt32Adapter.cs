/*
 * Reads a nullable int, returning null for database NULL rather than 0, and otherwise delegating
 * to Int32Adapter.ReadValue. It writes null as DBNull in an Int32 parameter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{int}"/>
	/// </summary>
	public sealed class NullableInt32Adapter: IPropertyAdapter<int?> {

		public Type PropertyType => typeof(int?);

		public int? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : Int32Adapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Int32;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
