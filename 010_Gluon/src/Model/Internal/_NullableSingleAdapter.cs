/*
 * Reads a nullable float, returning null for database NULL rather than zero, and otherwise
 * delegating to SingleAdapter.ReadValue. It writes null as DBNull in a Single parameter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{float}"/>
	/// </summary>
	public sealed class NullableSingleAdapter: IPropertyAdapter<float?> {

		public Type PropertyType => typeof(float?);

		public float? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : SingleAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Single;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
