/*
 * Maps bool? properties, reusing BooleanAdapter.ReadValue for non-NULL columns; NULL reads as
 * null, and a null value is written as DBNull.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
	public sealed class NullableBooleanAdapter
		: IPropertyAdapter<bool?>
	{
		public Type PropertyType => typeof(bool?);

		public bool? ReadFromBackend(IDataReader record, int index)
		{
			return record.IsDBNull(index) ? null : BooleanAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			parameter.DbType = DbType.Boolean;
			parameter.Value  = value ?? DBNull.Value;
		}
	}
}
