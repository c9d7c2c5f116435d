/*
 * Reads an IPAddress column either as a provider-native IPAddress or by parsing text, returning
 * null on database NULL. It writes an untyped object parameter, with null sent as DBNull.
 */
using System;
using System.Data;
using System.Net;

namespace Gluon.Model.Internal {

	/// <summary>
	/// Conversion methods for properties of type <see cref="IPAddress"/>
	/// </summary>
	public sealed class IPAddressAdapter: IPropertyAdapter<IPAddress> {

		public Type PropertyType => typeof(IPAddress);

		public IPAddress ReadFromBackend(IDataReader record, int index) {
			if (record.IsDBNull(index)) {
				return null;
			}
			switch (record.GetValue(index)) {
				case IPAddress ipAddress:
					return ipAddress;
				case string str:
					// Text that is not a valid IPv4 or IPv6 address makes IPAddress.Parse throw a
					// FormatException.
					return IPAddress.Parse(str);
			}
			throw new InvalidCastException($"can't convert column {index} to IPAddress: {record.GetFieldType(index)}");
		}

		public void WriteToParameter(object value, IDataParameter parameter) {
			parameter.DbType = DbType.Object;
			parameter.Value = value ?? DBNull.Value;
		}

	}

}
