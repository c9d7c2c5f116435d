/*
 * Reads a nullable DateTime, returning null for database NULL and otherwise delegating to
 * DateTimeAdapter.ReadValue. It writes null as DBNull, so the DateTime parameter carries a
 * database NULL.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{DateTime}"/>
	/// </summary>
	public sealed class NullableDateTimeAdapter: IPropertyAdapter<DateTime?> {

		public Type PropertyType => typeof(DateTime?);

		public DateTime? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : DateTimeAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.DateTime;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
