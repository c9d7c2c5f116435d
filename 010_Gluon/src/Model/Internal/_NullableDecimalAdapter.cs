/*
 * Reads a nullable decimal, returning null for database NULL rather than zero, and otherwise
 * delegating to DecimalAdapter.ReadValue. It writes null as DBNull in a Decimal parameter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{Decimal}"/>
	/// </summary>
	public sealed class NullableDecimalAdapter: IPropertyAdapter<decimal?> {

		public Type PropertyType => typeof(decimal?);

		public decimal? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : DecimalAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Decimal;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
