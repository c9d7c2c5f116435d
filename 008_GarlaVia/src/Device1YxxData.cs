/*
 * Holds the configured function of each of two channels and round-trips it as JSON with
 * Newtonsoft.Json. SetFunction and GetFunction map channels 1 and 2 to the two properties.
 * Deserialize rebuilds an instance from a device's Configuration string. IsValidAdv separately
 * checks a raw 15-byte frame for tag "1YP2".
 */
using System;
using Newtonsoft.Json;

namespace GarlaVia {
    public class Device1YxxData : IDeviceData {
        public Device1YxxFunction Ch1Function { get; set; }
        public Device1YxxFunction Ch2Function { get; set; }

        /// <summary>
        /// Only channels 1 and 2 exist; any other number raises NotSupportedException.
        /// </summary>
        public void SetFunction(Device1YxxFunction function, int channel) {
            switch (channel) {
                case 1: Ch1Function = function; break;
                case 2: Ch2Function = function; break;
                default: throw new NotSupportedException(String.Format("Channel {0} not handled.", channel));
            }
        }

        public Device1YxxFunction GetFunction(int channel) {
            switch (channel) {
                case 1: return Ch1Function;
                case 2: return Ch2Function;
                default: throw new NotSupportedException(String.Format("Channel {0} not handled.", channel));
            }
        }

        public static bool IsValidAdv(string deviceTag, int deviceFirmwareVersion, int gatewayFirmwareVersion, byte[] data) {
            if (deviceTag != "1YP2") {
                throw new NotSupportedException("Device " + deviceTag + " not handled.");
            }
            return IsValidLength() && IsValidButtonStatus();
        
            // private functions

            bool IsValidLength() {
                return data.Length == 15;
            }    

            bool IsValidButtonStatus() {
                // Byte 4 may use only bits 0–2, so it must be 0 to 7.
                return ((data[4] | 0x07) == 0x07);
            }
        }
        
        /// <summary>
        /// Writes both properties without indentation; a channel with no function appears as null.
        /// </summary>
        public string Serialize() {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        public static Device1YxxData Deserialize(string json, string deviceTag) {
            // The tag is checked before the null test, so a wrong tag throws even when json is
            // null. A null json yields an instance with both channels null.
            if (deviceTag != "1YP2") {
                throw new InvalidOperationException("Cannot extract 1Yxx data from device " + deviceTag);
            }
            if (json == null) {
                return new Device1YxxData();
            }
            return JsonConvert.DeserializeObject<Device1YxxData>(json);
        }

        public static Device1YxxData Deserialize(IDevice device) {
            if (device == null) {
                throw new ArgumentNullException("device");
            }

            // A null Configuration returns an empty instance before the tag check in the other
            // overload, so a device of any tag gets one here.
            if (device.Configuration == null) {
                return new Device1YxxData();
            }
            else {
                return Deserialize(device.Configuration, device.Tag);
            }
        }
    }
}
