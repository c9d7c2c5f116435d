/*
 * Converts a column to a Guid from a native Guid, its text form or its raw bytes, and writes it as
 * a Guid parameter. Database NULL reads as Guid.Empty. ReadValue is also used by
 * NullableGuidAdapter.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Guid"/>
	/// </summary>
	public sealed class GuidAdapter: IPropertyAdapter<Guid> {

		public Type PropertyType => typeof(Guid);

		public Guid ReadFromBackend(IDataReader record, int index) {
			return record.IsDBNull(index) ? default : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Guid;
			parameter.Value = value;
		}

		internal static Guid ReadValue(IDataReader record, int index) {
			switch (record.GetValue(index)) {
				case Guid guid:
					return guid;
				case string str:
					// Guid.Parse throws a FormatException on text that is not a Guid.
					return Guid.Parse(str);
				case byte[] data:
					// The byte array must hold exactly 16 bytes, or the Guid constructor throws.
					return new Guid(data);
			}
			throw new InvalidCastException($"can't convert column {index} to Guid: {record.GetFieldType(index)}");
		}

	}

}
