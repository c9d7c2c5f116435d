using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="decimal[]"/>
	/// </summary>
	public sealed class DecimalArrayAdapter: IPropertyAdapter<decimal[]> {

		private static readonly char[] arraySplitChars = new char[] { ',', ';' };

		public Type PropertyType => typeof(decimal[]);

		public decimal[] ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case decimal[] array:
					return array;
				case string str:
					// decimal.Parse uses the invariant culture; with a comma as separator, "1,5"
					// splits into the two items 1 and 5. An empty item throws.
					return str.Split(arraySplitChars).Select(i => decimal.Parse(i, CultureInfo.InvariantCulture)).ToArray();
			}
			throw new InvalidCastException($"can't convert column {index} to DecimalArray: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			// DbType.Object leaves the array mapping to the provider.
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
