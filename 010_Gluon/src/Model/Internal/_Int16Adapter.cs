/*
 * Reads a short from several integer or text column types, returning 0 on database NULL, and
 * writes it as an Int16 parameter. ReadValue is also used by NullableInt16Adapter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="short"/>
	/// </summary>
	public sealed class Int16Adapter: IPropertyAdapter<short> {

		public Type PropertyType => typeof(short);

		public short ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? default : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Int16;
			parameter.Value = value;
		}

		internal static short ReadValue(IDataReader record, int index) {
			switch (Type.GetTypeCode(record.GetFieldType(index))) {
				case TypeCode.Int16:
					return record.GetInt16(index);
				case TypeCode.Byte:
					return record.GetByte(index);
				case TypeCode.Int32:
					// Wider values are narrowed by a cast. In an unchecked context, 70000 keeps
					// its low 16 bits and becomes 4464.
					return (short)record.GetInt32(index);
				case TypeCode.Int64:
					return (short)record.GetInt64(index);
				case TypeCode.String:
					// Convert.ToInt16 parses with the current culture and throws OverflowException
					// above 32767.
					return Convert.ToInt16(record.GetString(index));
			}
			throw new InvalidCastException($"can't convert column {index} to Int16: {record.GetFieldType(index)}");
		}

	}

}
