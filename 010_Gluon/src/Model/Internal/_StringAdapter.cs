/*
 * Reads any non-NULL column as a string and writes strings as String parameters, with null sent as
 * DBNull.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="string"/>
	/// </summary>
	public sealed class StringAdapter: IPropertyAdapter<string> {

		public Type PropertyType => typeof(string);

		public string ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			var value = record.GetValue(index);
			switch (value) {
				case char chr:
					// A char column becomes a one-character string. Any other value goes through
					// ToString, so numbers and dates are formatted with the current culture.
					return new string(record.GetChar(index), 1);
			}
			return value.ToString();
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.String;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
