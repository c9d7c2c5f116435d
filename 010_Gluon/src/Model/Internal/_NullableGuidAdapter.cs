/*
 * Reads a nullable Guid, returning null for database NULL rather than Guid.Empty, and otherwise
 * delegating to GuidAdapter.ReadValue. It writes null as DBNull in a Guid parameter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Nullable{Guid}"/>
	/// </summary>
	public sealed class NullableGuidAdapter: IPropertyAdapter<Guid?> {

		public Type PropertyType => typeof(Guid?);

		public Guid? ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? null : GuidAdapter.ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Guid;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
