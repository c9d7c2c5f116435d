using System;
using System.Linq;
using System.Security.Cryptography;

namespace GarlaVia
{
    public class NfcDevice7MData
    {
        /// <summary>
        /// The blocks are stored by reference rather than copied, so the property setters write
        /// into the caller's arrays.
        /// </summary>
        public NfcDevice7MData(byte[] info, byte[] readings, byte[] settings)
        {
            // The exact sizes required are 49, 192 and 549, even though the messages state other
            // sizes.
            if (info.Length != 49)
                throw new ArgumentException("Info block has to be 48 bytes.");

            Info = info;

            if (readings.Length != 192)
                throw new ArgumentException("Readings block has to be 192 bytes.");

            Readings = readings;

            if (settings.Length != 549)
                throw new ArgumentException("Settings block has to be 557 bytes.");

            Settings = settings;
        }


        #region Constants

        public const string PlayStoreUri = "https://lanvovex.eu";

        public const string NdefExternalRecordDomain = "eu.lanvovex";

        /// <summary>
        /// NDEF External Record Type for "Info" block.
        /// </summary>
        public const string NdefExternalRecordTypeInfo = "hdr";

        /// <summary>
        /// NDEF External Record Type for "Settings" block.
        /// </summary>
        public const string NdefExternalRecordTypeSettings = "cfg";

        /// <summary>
        /// NDEF External Record Type for "Readings" block.
        /// </summary>
        public const string NdefExternalRecordTypeReadings = "meas";

        /// <summary>
        /// NDEF External Record Type for "Command" block.
        /// </summary>
        public const string NdefExternalRecordTypeCommands = "cmd";

        #endregion

        #region Variables

        /// <summary>
        /// Info block: C-hdr1
        /// Offset: 6
        /// Length: 49
        /// </summary>
        public byte[] Info { get; }

        /// <summary>
        /// Readings block is separated from the Info block by an empty NDEF External Record C-meas
        /// Offset: 54 + 7 = 61
        /// Length: 192
        /// </summary>
        public byte[] Readings { get; }

        /// <summary>
        /// Settings block is separated from the Readings block by an empty NDEF External Record C-cfg
        /// Offset: 256 + 9 = 265  // note the measurements block has been extended to 256 bytes
        /// Length: 549
        /// </summary>
        public byte[] Settings { get; }

        #endregion

        #region Properties

        public string Model
        {
            get { return DeviceDataSupport.GetPaddedString(Info, 0, 16); }
            set { DeviceDataSupport.PutPaddedString(Info, 0, value, 16); }
        }

        public string SerialNumber
        {
            get { return DeviceDataSupport.GetPaddedString(Info, 16, 8); }
            set { DeviceDataSupport.PutPaddedString(Info, 16, value, 8); }
        }

        public int SoftwareReference
        {
            // Stored high byte first at offsets 24 and 25, and the value is limited to 16 bits.
            get { return DeviceDataSupport.GetInt16Le(Info, 24); }
            set { DeviceDataSupport.PutInt16Le(Info, 24, value); }
        }

        public int HardwareReferemce
        {
            get { return DeviceDataSupport.GetInt16Le(Info, 26); }
            set { DeviceDataSupport.PutInt16Le(Info, 26, value); }
        }

        #endregion
    }
}
