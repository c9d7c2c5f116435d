/*
 * Maps a column to a string array from a provider-native array or delimited text, returning null
 * on database NULL. It writes an untyped object parameter, with null sent as DBNull.
 */
using System;
using System.Data;
using System.Linq;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="string[]"/>
	/// </summary>
	public sealed class StringArrayAdapter: IPropertyAdapter<string[]> {

		private static readonly char[] arraySplitChars = new char[] { ',', ';' };

		public Type PropertyType => typeof(string[]);

		public string[] ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case string[] array:
					return array;
				case string str:
					// Items equal to the text NULL become null, so "a,NULL;b" gives "a", null and
					// "b". An empty string gives one empty item.
					return str.Split(arraySplitChars).Select(i => i == "NULL" ? null : i).ToArray();
			}
			throw new InvalidCastException($"can't convert column {index} to StringArray: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
