/*
 * Reads a nullable short, returning null for database NULL rather than 0, and otherwise delegating
 * to Int16Adapter.ReadValue. It writes null as DBNull in an Int16 parameter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{short}"/>
	/// </summary>
	public sealed class NullableInt16Adapter: IPropertyAdapter<short?> {

		public Type PropertyType => typeof(short?);

		public short? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : Int16Adapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Int16;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
