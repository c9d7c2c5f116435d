/*
 * Maps a column to a long array from a provider-native array or delimited text, returning null on
 * database NULL. It writes an untyped object parameter, with null sent as DBNull.
 */
using System;
using System.Data;
using System.Linq;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="long[]"/>
	/// </summary>
	public sealed class Int64ArrayAdapter: IPropertyAdapter<long[]> {

		private static readonly char[] arraySplitChars = new char[] { ',', ';' };

		public Type PropertyType => typeof(long[]);

		public long[] ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case long[] array:
					return array;
				case string str:
					// long.Parse uses the current culture. "7,8;9" gives 7, 8 and 9, and an empty
					// item throws.
					return str.Split(arraySplitChars).Select(i => long.Parse(i)).ToArray();
			}
			throw new InvalidCastException($"can't convert column {index} to Int64Array: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
