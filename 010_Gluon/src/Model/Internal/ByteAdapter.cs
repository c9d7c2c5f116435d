/*
 * Maps byte properties to and from columns: a NULL column reads as 0, other values are converted
 * according to the column's field type, and writes go out as DbType.Byte.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
	public sealed class ByteAdapter
		: IPropertyAdapter<byte>
	{
		public Type PropertyType => typeof(byte);

		public byte ReadFromBackend(IDataReader record, int index)
		{
			return record.IsDBNull(index) ? (byte)0 : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			parameter.DbType = DbType.Byte;
			parameter.Value  = value;
		}

		internal static byte ReadValue(IDataReader record, int index)
		{
			Type valueType = record.GetFieldType(index);
			switch (Type.GetTypeCode(valueType))
			{
			case TypeCode.Byte:
				return record.GetByte(index);
			// In an unchecked context these casts keep only the low 8 bits, so an Int32 of 300
			// reads as 44, while a string outside 0 to 255 makes Convert.ToByte throw.
			case TypeCode.Int16:
				return (byte)record.GetInt16(index);
			case TypeCode.Int32:
				return (byte)record.GetInt32(index);
			case TypeCode.Int64:
				return (byte)record.GetInt64(index);
			case TypeCode.String:
				return Convert.ToByte(record.GetString(index));
			default:
				throw new InvalidCastException($"can't convert column {index} to Byte: {valueType}");
			}
		}
	}
}
