/*
 * Maps a column to an int array from a provider-native array or delimited text, returning null on
 * database NULL. It writes an untyped object parameter, with null sent as DBNull.
 */
using System;
using System.Data;
using System.Linq;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="int[]"/>
	/// </summary>
	public sealed class Int32ArrayAdapter: IPropertyAdapter<int[]> {

		private static readonly char[] arraySplitChars = new char[] { ',', ';' };

		public Type PropertyType => typeof(int[]);

		public int[] ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case int[] array:
					return array;
				case string str:
					// int.Parse uses the current culture. "1;2,3" gives 1, 2 and 3, and an empty
					// item throws.
					return str.Split(arraySplitChars).Select(i => int.Parse(i)).ToArray();
			}
			throw new InvalidCastException($"can't convert column {index} to Int32Array: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
