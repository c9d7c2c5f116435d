using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

[assembly: InternalsVisibleTo("GarlaVia.Tests")]

namespace GarlaVia
{
    /// <summary>
    /// Structure that holds a Bliss2 address that is 3 bytes wide
    /// </summary>
    public struct Bliss2Address : IEquatable<Bliss2Address>
    {
        /// <summary>
        /// Broadcast address
        /// </summary>
        public static Bliss2Address Broadcast;

        /// <summary>
        /// Constructs a Bliss2Address given a 3 bytes wide address
        /// </summary>
        /// <param name="address">3 bytes address stored in an int32 value</param>
        public Bliss2Address(Bliss2DeviceType deviceType, int address)
        {
            Address = address;
            DeviceType = deviceType;
        }

        /// <summary>
        /// Bytes are read little-endian: {0x01, 0x02, 0x03} gives 0x030201.
        /// </summary>
        public Bliss2Address(Bliss2DeviceType deviceType, Span<byte> address)
        {
            if (address.Length != 3)
                throw new ArgumentException("Address should be a byte array of length 3", nameof(address));

            Address = (address[2] << 16 | address[1] << 8 | address[0]);
            DeviceType = deviceType;
        }

        /// <summary>
        /// Parse an address from an hexadecimal string
        /// 
        /// Formats supported:
        ///  - 0xDDAAAAAA  subtype (fan speed, TH, blind) + 3  byte (all address with separators)
        ///  - 0xAAAAAAAA super address model + 3 byte serial number
        ///  - 0xAAAAAA    classic 3 byte serial number
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static Bliss2Address Parse(string address, Bliss2DeviceType deviceType = Bliss2DeviceType.Thermostat)
        {
            // Every non-hex character is stripped first, so "12:34:56" and "123456" parse the
            // same.
            address = Regex.Replace(address, "[^\\da-fA-F]", "");

            // With eight hex digits, the first two choose the device type and override the
            // argument.
            if (address.Length == 8)
            {
                deviceType = (Bliss2DeviceType)(byte)int.Parse(address.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                address = address.Substring(2);
            }

            // The three significant bytes are reversed and the fourth stays zero, so "123456"
            // becomes Address 0x563412 and the first text byte becomes the low byte.
            var bytes = BitConverter.GetBytes(int.Parse(address, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes, 0, 3); // the three MSBs are reversed

            return new Bliss2Address(deviceType, BitConverter.ToInt32(bytes, 0));
        }

        /// <summary>
        /// Access Bliss2 address as a 3 bytes wide int32 value (little endian)
        /// 
        /// For the majority of the use cases we want to use this property to access the 3 bytes address.
        /// </summary>
        public int Address { get; }

        /// <summary>
        /// Access Bliss2 address type
        /// </summary>
        public Bliss2DeviceType DeviceType { get; }

        /// <summary>
        /// Writes the same three bytes as ToByteArray, low byte first; the caller must leave room
        /// for three bytes at offset.
        /// </summary>
        public void CopyTo(byte[] destination, int offset = 0)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            destination[offset + 0] = (byte)((Address & 0x000000FF) >> 0);
            destination[offset + 1] = (byte)((Address & 0x0000FF00) >> 8);
            destination[offset + 2] = (byte)((Address & 0x00FF0000) >> 16);
        }

        public byte[] ToByteArray(bool includeType = false)
        {
            byte b = (byte)((Address & 0x000000FF) >> 0);
            byte m = (byte)((Address & 0x0000FF00) >> 8);
            byte s = (byte)((Address & 0x00FF0000) >> 16);
            // With includeType, the device type comes before the three address bytes.
            if (includeType)
                return new[] { (byte)DeviceType, b, m, s };

            return new[] { b, m, s };
        }

        /// <summary>
        /// Inconditional equality operator
        /// </summary>
        /// <param name="other">Bliss2 address to compare with</param>
        /// <returns>
        /// True if both addresses are exactly the same, no permissive rules applied. False, otherwise.
        /// </returns>
        public bool Equals(Bliss2Address other)
        {
            return Address == other.Address && DeviceType == other.DeviceType;
        }

        /// <summary>
        /// Covariant equality operator
        /// </summary>
        /// <param name="obj">Object to compare</param>
        /// <returns>
        /// True if obj is a Bliss2 address exactly the same as this one. False, otherwise.
        /// </returns>
        // Implementing this we obtain the following results:
        // 
        // - adressObj.Equals(null) --> false
        // - addressObj == null --> false
        // - null == addressObj --> false
        // 
        // - addressObj == "string" --> compile error
        //   (see https://docs.microsoft.com/en-us/dotnet/csharp/language-reference/operators/equality-operators)
        //   "When you're comparing reference types, avoid surprises in the semantics of equality comparison"
        // - addressObj.Equals("string") --> false
        public override bool Equals(object obj)
        {
            return obj != null && obj is Bliss2Address && Equals((Bliss2Address)obj);
        }

        /// <summary>
        /// As two objects that are considered to be equal needs to have the same hashcode
        /// we combine the Address property with the device type in the most significant byte.
        /// </summary>
        /// <returns>Address property combined with the device type</returns>
        public override int GetHashCode()
        {
            // The address uses only the low 24 bits, so the type byte in the top 8 bits does not
            // collide with it.
            return Address | (((byte)DeviceType) << 24);
        }

        /// <summary>
        /// "ToString()" override
        /// </summary>
        /// <returns>Returns a hexadecimal string representation of the address. Adding a separated tag in front</returns>
        public override string ToString()
        {
            int bl = (Address & 0x000000FF) >> 0;
            int bh = (Address & 0x0000FF00) >> 8;
            int sl = (Address & 0x00FF0000) >> 16;

            // Bytes are shown low byte first, matching the order Parse reads them, so ToString and
            // Parse round-trip.
            string s = string.Format("{0:X2}:{1:X2}:{2:X2}", bl, bh, sl);
            // Only actuators get the type prefix, so other types lose their type when the string
            // is parsed back.
            if (IsTypeNeeded())
                s = string.Format("{0:X2}:{1}", (byte)DeviceType, s);

            return s;
        }

        public static bool operator ==(Bliss2Address lhs, Bliss2Address rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Bliss2Address lhs, Bliss2Address rhs)
        {
            return !(lhs == rhs);
        }

        public bool IsTypeNeeded() => DeviceType == Bliss2DeviceType.Actuator;
    }
}
