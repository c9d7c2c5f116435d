/*
 * Reads a nullable double, returning null for database NULL rather than zero, and otherwise
 * delegating to DoubleAdapter.ReadValue. It writes null as DBNull in a Double parameter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{double}"/>
	/// </summary>
	public sealed class NullableDoubleAdapter: IPropertyAdapter<double?> {

		public Type PropertyType => typeof(double?);

		public double? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : DoubleAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Double;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
