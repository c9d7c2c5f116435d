/*
 * Reads a nullable DateTimeOffset, returning null for database NULL and otherwise delegating to
 * DateTimeOffsetAdapter.ReadValue, so every column type that adapter accepts also works here. It
 * writes null as DBNull.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{DateTimeOffset}"/>
	/// </summary>
	public sealed class NullableDateTimeOffsetAdapter: IPropertyAdapter<DateTimeOffset?> {

		public Type PropertyType => typeof(DateTimeOffset?);

		public DateTimeOffset? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : DateTimeOffsetAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.DateTimeOffset;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
