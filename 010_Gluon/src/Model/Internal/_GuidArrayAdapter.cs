/*
 * Maps a column to a Guid array. It accepts a native Guid array, a string array, or one delimited
 * text, returns null on database NULL, and writes an untyped object parameter with null sent as
 * DBNull.
 */
using System;
using System.Data;
using System.Linq;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="Guid[]"/>
	/// </summary>
	public sealed class GuidArrayAdapter: IPropertyAdapter<Guid[]> {

		private static readonly char[] arraySplitChars = new char[] { ',', ';' };

		public Type PropertyType => typeof(Guid[]);

		public Guid[] ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case Guid[] array:
					return array;
				// This case is matched before the plain string case. An item equal to the text
				// NULL becomes Guid.Empty; every other item must be valid Guid text.
				case string[] array:
					return array.Select(i => i == "NULL" ? Guid.Empty : new Guid(i)).ToArray();
				case string str:
					// Splitting on commas or semicolons turns "a;b" into two items, and these
					// follow the same NULL rule.
					return str.Split(arraySplitChars).Select(i => i == "NULL" ? Guid.Empty : new Guid(i)).ToArray();
			}
			throw new InvalidCastException($"can't convert column {index} to GuidArray: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
