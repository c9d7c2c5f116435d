/*
 * Maps a database column to a DateTime array and back. On reading, it accepts either an array the
 * provider already returns or text that lists the items, and it returns null on database NULL. On
 * writing, it passes the array as an untyped object parameter.
 */
using System;
using System.Data;
using System.Linq;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="DateTime[]"/>
	/// </summary>
	public sealed class DateTimeArrayAdapter: IPropertyAdapter<DateTime[]> {

		private static readonly char[] arraySplitChars = new char[] { ',', ';' };

		public Type PropertyType => typeof(DateTime[]);

		public DateTime[] ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case DateTime[] array:
					return array;
				case string str:
					// Items are split on commas or semicolons and parsed with invariant
					// formatting. RoundtripKind keeps a trailing Z as a UTC kind. An empty item,
					// as from "" or a trailing comma, throws.
					return str.Split(arraySplitChars).Select(i => DateTime.Parse(i, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.RoundtripKind)).ToArray();
			}
			throw new InvalidCastException($"can't convert column {index} to Int64Array: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
