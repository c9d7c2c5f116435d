/*
 * Reuses BleDeviceEncoder unchanged; CreateWithKey returns it for tag "1YP2".
 */
namespace GarlaVia {
    public class Device1YxxEncoder : BleDeviceEncoder {
        public Device1YxxEncoder() : base() {
        }
    }
 }
