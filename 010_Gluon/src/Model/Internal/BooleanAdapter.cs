/*
 * Maps bool properties to and from database columns: a NULL column reads as false, any other value
 * is converted according to the column's reported field type, and writes go out tagged as
 * DbType.Boolean.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
	public sealed class BooleanAdapter
		: IPropertyAdapter<bool>
	{
		public Type PropertyType => typeof(bool);

		public bool ReadFromBackend(IDataReader record, int index)
		{
			return record.IsDBNull(index) ? false : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			parameter.DbType = DbType.Boolean;
			parameter.Value  = value;
		}

		/// <summary>
		/// Shared with NullableBooleanAdapter. Any nonzero integer reads as true, so a Byte column
		/// holding 2 gives true, and strings go through Convert.ToBoolean, which accepts only true
		/// or false text.
		/// </summary>
		internal static bool ReadValue(IDataReader record, int index)
		{
			Type valueType = record.GetFieldType(index);
			switch (Type.GetTypeCode(valueType))
			{
			case TypeCode.Boolean:
				return record.GetBoolean(index);
			case TypeCode.Byte:
				return record.GetByte(index) != 0;
			case TypeCode.Int16:
				return record.GetInt16(index) != 0;
			case TypeCode.Int32:
				return record.GetInt32(index) != 0;
			case TypeCode.Int64:
				return record.GetInt64(index) != 0;
			case TypeCode.String:
				return Convert.ToBoolean(record.GetString(index));
			default:
				throw new InvalidCastException($"can't convert column {index} to Boolean: {valueType}");
			}
		}
	}
}
