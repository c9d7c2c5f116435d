/*
 * Reads a DateTimeOffset from whatever type the provider reports for the column and writes it as a
 * DateTimeOffset parameter. ReadFromBackend returns default on database NULL. ReadValue holds the
 * conversion and is also used by NullableDateTimeOffsetAdapter, which returns null for NULL
 * instead.
 */
using System;
using System.Data;
using System.Globalization;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="DateTimeOffset"/>
	/// </summary>
	public sealed class DateTimeOffsetAdapter: IPropertyAdapter<DateTimeOffset> {

		public Type PropertyType => typeof(DateTimeOffset);

		public DateTimeOffset ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? default : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.DateTimeOffset;
			parameter.Value = value;
		}

		internal static DateTimeOffset ReadValue(IDataReader record, int index) {
			var type = record.GetFieldType(index);
			// DateTimeOffset has no TypeCode of its own, so the switch below would see it only as
			// Object; it is therefore matched by Type first.
			if (type == typeof(DateTimeOffset)) {
				return (DateTimeOffset)record.GetValue(index);
			}
			switch (Type.GetTypeCode(type)) {
				case TypeCode.DateTime:
					// The offset comes from the DateTime's Kind: UTC gives zero, while Local or
					// Unspecified take the local zone's offset.
					return new DateTimeOffset(record.GetDateTime(index));
				case TypeCode.Byte:
					// Integer columns are read as a tick count at UTC, so 10000000 becomes one
					// second past midnight of year 1.
					return new DateTimeOffset(record.GetByte(index), TimeSpan.Zero);
				case TypeCode.Int16:
					return new DateTimeOffset(record.GetInt16(index), TimeSpan.Zero);
				case TypeCode.Int32:
					return new DateTimeOffset(record.GetInt32(index), TimeSpan.Zero);
				case TypeCode.Int64:
					return new DateTimeOffset(record.GetInt64(index), TimeSpan.Zero);
				case TypeCode.Double:
					// The long cast truncates fractional values toward zero before they are used
					// as ticks.
					return new DateTimeOffset((long)record.GetDouble(index), TimeSpan.Zero);
				case TypeCode.Single:
					return new DateTimeOffset((long)record.GetFloat(index), TimeSpan.Zero);
				case TypeCode.Decimal:
					return new DateTimeOffset((long)record.GetDecimal(index), TimeSpan.Zero);
				case TypeCode.String:
					return DateTimeOffset.Parse(record.GetString(index), DateTimeFormatInfo.InvariantInfo, DateTimeStyles.RoundtripKind);
			}
			throw new InvalidCastException($"can't convert column {index} to DateTimeOffset: {type}");
		}

	}

}
