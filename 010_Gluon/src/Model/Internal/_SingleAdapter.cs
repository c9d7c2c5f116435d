using System;
using System.Data;
using System.Globalization;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="float"/>
	/// </summary>
	public sealed class SingleAdapter: IPropertyAdapter<float> {

		public Type PropertyType => typeof(float);

		public float ReadFromBackend(IDataReader record, int index) {
			// A NULL column reads as 0.
			return record.IsDBNull(index) ? 0f : ReadValue(record, index);
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Single;
			parameter.Value = value;
		}

		internal static float ReadValue(IDataReader record, int index) {
			switch (Type.GetTypeCode(record.GetFieldType(index))) {
				case TypeCode.Single:
					return record.GetFloat(index);
				case TypeCode.Byte:
					return record.GetByte(index);
				case TypeCode.Int16:
					return record.GetInt16(index);
				case TypeCode.Int32:
					return record.GetInt32(index);
				case TypeCode.Int64:
					// Widening an Int32 or Int64 to float keeps about 7 significant digits, so
					// 16777217 reads as 16777216.
					return record.GetInt64(index);
				case TypeCode.Double:
					// A double outside the float range becomes positive or negative infinity
					// instead of throwing.
					return (float)record.GetDouble(index);
				case TypeCode.String:
					// Parsed with the invariant culture, so the decimal separator does not depend
					// on the thread culture.
					return Convert.ToSingle(record.GetString(index), CultureInfo.InvariantCulture);
			}
			throw new InvalidCastException($"can't convert column {index} to Single: {record.GetFieldType(index)}");
		}

	}

}
