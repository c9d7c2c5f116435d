/*
 * Maps a column to a DateTimeOffset array. It accepts a provider-native array or text listing the
 * items, returns null on database NULL, and writes the array as an untyped object parameter, with
 * null sent as DBNull.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="DateTimeOffset[]"/>
	/// </summary>
	public sealed class DateTimeOffsetArrayAdapter: IPropertyAdapter<DateTimeOffset[]> {

		private static readonly char[] arraySplitChars = new char[] { ',', ';' };

		public Type PropertyType => typeof(DateTimeOffset[]);

		public DateTimeOffset[] ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case DateTimeOffset[] array:
					return array;
				case string str:
					// Each item from splitting on commas or semicolons is parsed with invariant
					// formatting. An empty item, as from a trailing separator, throws.
					return str.Split(arraySplitChars).Select(i => DateTimeOffset.Parse(i, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.RoundtripKind)).ToArray();
			}
			throw new InvalidCastException($"can't convert column {index} to Int64Array: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
