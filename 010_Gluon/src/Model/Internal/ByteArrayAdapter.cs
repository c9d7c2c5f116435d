/*
 * Maps byte[] properties: NULL reads as null, a binary column comes back as is, and a text column
 * becomes its UTF-8 bytes, so "é" reads as two bytes.
 */
using System;
using System.Data;
using System.Text;

namespace Gluon.Model.Internal
{
	public sealed class ByteArrayAdapter
		: IPropertyAdapter<byte[]>
	{
		public Type PropertyType => typeof(byte[]);

		public byte[] ReadFromBackend(IDataReader record, int index)
		{
			if (record.IsDBNull(index)) return null;

			switch (record.GetValue(index))
			{
			case byte[] b: return b;
			case string s: return Encoding.UTF8.GetBytes(s);

			default:
				throw new InvalidCastException($"can't convert column {index} to ByteArray: {record.GetFieldType(index)}");
			}
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			// DbType.Binary marks the value as binary data for the provider.
			parameter.DbType = DbType.Binary;
			// A null array is sent as DBNull.Value.
			parameter.Value  = value ?? DBNull.Value;
		}
	}
}
