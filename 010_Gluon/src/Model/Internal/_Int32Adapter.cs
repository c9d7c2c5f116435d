/*
 * Reads an int from several integer or text column types, returning 0 on database NULL, and writes
 * it as an Int32 parameter. ReadValue is also used by NullableInt32Adapter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="int"/>
	/// </summary>
	public sealed class Int32Adapter: IPropertyAdapter<int> {

		public Type PropertyType => typeof(int);

		public int ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? 0 : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Int32;
			parameter.Value = value;
		}

		internal static int ReadValue(IDataReader record, int index) {
			switch (Type.GetTypeCode(record.GetFieldType(index))) {
				case TypeCode.Int32:
					return record.GetInt32(index);
				case TypeCode.Byte:
					return record.GetByte(index);
				case TypeCode.Int16:
					return record.GetInt16(index);
				case TypeCode.Int64:
					// In an unchecked context, a long beyond the int range keeps its low 32 bits,
					// so 4294967297 becomes 1.
					return (int)record.GetInt64(index);
				case TypeCode.String:
					// Text is parsed with the current culture; a value outside the int range
					// throws OverflowException.
					return Convert.ToInt32(record.GetString(index));
			}
			throw new InvalidCastException($"can't convert column {index} to Int32: {record.GetFieldType(index)}");
		}

	}

}
