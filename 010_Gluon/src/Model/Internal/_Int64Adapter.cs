/*
 * Reads a long from several integer or text column types, returning 0 on database NULL, and writes
 * it as an Int64 parameter. ReadValue is also used by NullableInt64Adapter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="long"/>
	/// </summary>
	public sealed class Int64Adapter: IPropertyAdapter<long> {

		public Type PropertyType => typeof(long);

		public long ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? 0L : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Int64;
			parameter.Value = value;
		}

		internal static long ReadValue(IDataReader record, int index) {
			switch (Type.GetTypeCode(record.GetFieldType(index))) {
				case TypeCode.Int64:
					return record.GetInt64(index);
				case TypeCode.Byte:
					// Byte, Int16 and Int32 values widen to long without loss.
					return record.GetByte(index);
				case TypeCode.Int16:
					return record.GetInt16(index);
				case TypeCode.Int32:
					return record.GetInt32(index);
				case TypeCode.String:
					// Text is parsed with the current culture and throws OverflowException outside
					// the long range.
					return Convert.ToInt64(record.GetString(index));
			}
			throw new InvalidCastException($"can't convert column {index} to Int64: {record.GetFieldType(index)}");
		}

	}

}
