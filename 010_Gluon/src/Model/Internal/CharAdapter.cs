/*
 * Maps char properties to text columns: a nonzero char is written as a one-character string, and a
 * NULL column reads back as '\0'.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
	public sealed class CharAdapter
		: IPropertyAdapter<char>
	{
		public Type PropertyType => typeof(char);

		public char ReadFromBackend(IDataReader record, int index)
		{
			if (record.IsDBNull(index)) return '\0';

			switch (record.GetValue(index))
			{
			case char c: return c;
			// Only a one-character string converts. An empty string throws here, and a longer one
			// makes Convert.ToChar throw FormatException, which is rewrapped so that callers see
			// InvalidCastException in every failing case.
			case string s:
			{
				if (s.Length == 0) throw new InvalidCastException("Cannot convert empty string to Char");
				if (s.Length == 1) return s[0];

				try
				{
					return Convert.ToChar(s);
				}
				catch (FormatException inner)
				{
					throw new InvalidCastException("Cannot convert string to Char", inner);
				}
			}
			default:
				throw new InvalidCastException($"Cannot convert column {index} to Char: {record.GetFieldType(index)}");
			}
		}

		public void WriteToParameter(object value, IDataParameter parameter)
		{
			parameter.DbType = DbType.String;
			// A value of '\0' is written the same way as null, using DBNull.
			if (value != null && (char)value != 0)
				parameter.Value = value.ToString();
			else
				parameter.Value = DBNull.Value;
		}
	}
}
