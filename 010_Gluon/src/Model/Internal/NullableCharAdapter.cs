/*
 * Maps char? properties the same way as CharAdapter, except that NULL reads as null; writing sends
 * '\0' and null alike as DBNull.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
	public sealed class NullableCharAdapter
		: IPropertyAdapter<char?>
	{
		public Type PropertyType => typeof(char?);

		public char? ReadFromBackend(IDataReader record, int index)
		{
			if (record.IsDBNull(index)) return null;

			switch (record.GetValue(index))
			{
			case char c: return c;
			case string s:
			{
				// Unlike CharAdapter, an empty string reads as null instead of throwing; a string
				// longer than one character still throws InvalidCastException.
				if (s.Length == 0) return null;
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
			if (value != null && (char)value != 0)
				parameter.Value = value.ToString();
			else
				parameter.Value = DBNull.Value;
		}
	}
}
