using System;
using System.Data;
using System.Globalization;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="decimal"/>
	/// </summary>
	public sealed class DecimalAdapter: IPropertyAdapter<decimal> {

		public Type PropertyType => typeof(decimal);

		public decimal ReadFromBackend(IDataReader record, int index) {
			// A NULL column reads as zero, so zero and NULL cannot be told apart afterwards.
			return record.IsDBNull(index) ? decimal.Zero : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Decimal;
			// Written as is, with no DBNull substitution, since decimal cannot be null.
			parameter.Value = value;
		}

		/// <summary>
		/// Integer columns widen to decimal without loss.
		/// </summary>
		internal static decimal ReadValue(IDataReader record, int index) {
			switch (Type.GetTypeCode(record.GetFieldType(index))) {
				case TypeCode.Decimal:
					return record.GetDecimal(index);
				case TypeCode.Byte:
					return record.GetByte(index);
				case TypeCode.Int16:
					return record.GetInt16(index);
				case TypeCode.Int32:
					return record.GetInt32(index);
				case TypeCode.Int64:
					return record.GetInt64(index);
				case TypeCode.String:
					// Parsed with the invariant culture, so the stored text reads the same
					// whatever the thread culture; null or unparsable text throws.
					return Convert.ToDecimal(record.GetString(index), CultureInfo.InvariantCulture);
			}
			throw new InvalidCastException($"can't convert column {index} to Decimal: {record.GetFieldType(index)}");
		}

	}

}
