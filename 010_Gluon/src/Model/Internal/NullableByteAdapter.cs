/*
 * Maps byte? properties, reusing ByteAdapter.ReadValue for non-NULL columns; NULL reads as null,
 * and a null value is written as DBNull.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
	public sealed class NullableByteAdapter
		: IPropertyAdapter<byte?>
	{
		public Type PropertyType => typeof(byte?);

		public byte? ReadFromBackend(IDataReader record, int index)
		{
			return record.IsDBNull(index) ? null : ByteAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			parameter.DbType = DbType.Byte;
			parameter.Value  = value ?? DBNull.Value;
		}
	}
}
