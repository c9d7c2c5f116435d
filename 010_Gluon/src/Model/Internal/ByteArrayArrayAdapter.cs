/*
 * Maps byte[][] properties; reading accepts only a column value that already is a byte[][], and
 * NULL reads as null.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
	public sealed class ByteArrayArrayAdapter
		: IPropertyAdapter<byte[][]>
	{
		public Type PropertyType => typeof(byte[][]);

		public byte[][] ReadFromBackend(IDataReader record, int index)
		{
			if (record.IsDBNull(index)) return null;

			switch (record.GetValue(index))
			{
			case byte[][] b: return b;

			default:
				throw new InvalidCastException($"can't convert column {index} to ByteArrayArray: {record.GetFieldType(index)}");
			}
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			// DbType.Object leaves the provider to infer the concrete database type from the
			// array.
			parameter.DbType = DbType.Object;
			parameter.Value  = value ?? DBNull.Value;
		}
	}
}
