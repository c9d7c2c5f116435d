/*
 * Maps DateTime properties: a NULL column reads as DateTime.MinValue, other values are converted
 * according to the column's field type, and writes go out as DbType.DateTime.
 */
using System;
using System.Data;
using System.Globalization;

namespace Gluon.Model.Internal
{
	public sealed class DateTimeAdapter
		: IPropertyAdapter<DateTime>
	{
		public Type PropertyType => typeof(DateTime);

		public DateTime ReadFromBackend(IDataReader record, int index)
		{
			return record.IsDBNull(index) ? DateTime.MinValue : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			parameter.DbType = DbType.DateTime;
			parameter.Value  = value;
		}

		internal static DateTime ReadValue(IDataReader record, int index)
		{
			Type valueType = record.GetFieldType(index);
			switch (Type.GetTypeCode(valueType))
			{
			case TypeCode.DateTime:
				return record.GetDateTime(index);
			// Numeric columns are taken as tick counts of 100 nanoseconds with Kind Unspecified,
			// so 864000000000 is one day after DateTime.MinValue. Fractional values are truncated
			// by the long cast, and a negative count makes the constructor throw.
			case TypeCode.Byte:
				return new DateTime(record.GetByte(index), DateTimeKind.Unspecified);
			case TypeCode.Int16:
				return new DateTime(record.GetInt16(index), DateTimeKind.Unspecified);
			case TypeCode.Int32:
				return new DateTime(record.GetInt32(index), DateTimeKind.Unspecified);
			case TypeCode.Int64:
				return new DateTime(record.GetInt64(index), DateTimeKind.Unspecified);
			case TypeCode.Double:
				return new DateTime((long)record.GetDouble(index), DateTimeKind.Unspecified);
			case TypeCode.Single:
				return new DateTime((long)record.GetFloat(index), DateTimeKind.Unspecified);
			case TypeCode.Decimal:
				return new DateTime((long)record.GetDecimal(index), DateTimeKind.Unspecified);
			case TypeCode.String:
				// Text is parsed with the invariant culture and RoundtripKind, so a trailing Z
				// gives Kind Utc and text without a zone gives Unspecified.
				return DateTime.Parse(record.GetString(index), DateTimeFormatInfo.InvariantInfo, DateTimeStyles.RoundtripKind);
			default:
				throw new InvalidCastException($"can't convert column {index} to DateTime: {valueType}");
			}
		}
	}
}
