using System;
using System.Data;
using System.Globalization;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="double"/>
	/// </summary>
	public sealed class DoubleAdapter: IPropertyAdapter<double> {

		public Type PropertyType => typeof(double);

		public double ReadFromBackend(IDataReader record, int index) {
			// A NULL column reads as 0, the same as a stored zero.
			return record.IsDBNull(index) ? 0d : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Double;
			parameter.Value = value;
		}

		/// <summary>
		/// Decimal and Single columns are not accepted and throw InvalidCastException.
		/// </summary>
		internal static double ReadValue(IDataReader record, int index) {
			switch (Type.GetTypeCode(record.GetFieldType(index))) {
				case TypeCode.Double:
					return record.GetDouble(index);
				case TypeCode.Byte:
					return record.GetByte(index);
				case TypeCode.Int16:
					return record.GetInt16(index);
				case TypeCode.Int32:
					return record.GetInt32(index);
				case TypeCode.Int64:
					// Int64 values above 2^53 lose precision when widened to double.
					return record.GetInt64(index);
				case TypeCode.String:
					// Parsed with the invariant culture, so the decimal separator does not depend
					// on the thread culture.
					return Convert.ToDouble(record.GetString(index), CultureInfo.InvariantCulture);
			}
			throw new InvalidCastException($"can't convert column {index} to Double: {record.GetFieldType(index)}");
		}

	}

}
