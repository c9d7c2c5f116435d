/*
 * Holds 7051 device settings and converts them to and from a 16-byte NFC block. Device7051Data
 * carries a function, superior and inferior thresholds, hysteresis and two timers with defaults,
 * and IsValid applies range rules that depend on the function. Serialize validates, takes the base
 * buffer, writes the command at byte 0 and six 16-bit fields at 4 to 15, all scaled by 100, and
 * finally a CRC16 at byte 2. Deserialize divides the same fields by 100.
 */
namespace GarlaVia
{
    using System;
    using Microsoft.Extensions.Logging;

    public class Device7051Data : DeviceNfc
    {
        public Device7051Function Function { get; set; }
        public SmartTimerTime InibitionTime { get; set; }
        public SmartTimerTime DelayTime { get; set; }
        public int SuperiorThreshold { get; set; }
        public double? InferiorThreshold { get; set; }
        public int? Hysteresis { get; set; }

        /// <summary>
        /// Defaults: function OC, inhibition 5 and delay 3 deciseconds, thresholds 20 and 160,
        /// hysteresis 1.
        /// </summary>
        public Device7051Data()
        {
            Function = Device7051Function.OC;
            InibitionTime = new SmartTimerTime(5, SmartTimerScale.Decisecond);
            DelayTime = new SmartTimerTime(3, SmartTimerScale.Decisecond);
            InferiorThreshold = 20;
            SuperiorThreshold = 160;
            Hysteresis = 1;
        }

        public override bool IsValid(ILogger logger = null)
        {
            bool valid = Enum.IsDefined(typeof(Device7051Function), Function);
            // For W and Wm, inferior must lie in 0.5 to 160, below superior, and at most
            // max(superior − 2·hysteresis − 1, 0.5); with 160 and 1 that limit is 157. A null
            // inferior or hysteresis makes a lifted comparison false, so the data is invalid.
            if (Function == Device7051Function.W || Function == Device7051Function.Wm)
            {
                valid &= InferiorThreshold >= 0.5 && InferiorThreshold <= 160;
                valid &= InferiorThreshold < SuperiorThreshold;
                valid &= SuperiorThreshold >= 3;
                var maxInferiorSoglia = Hysteresis.HasValue ? Math.Max(SuperiorThreshold - (2 * Hysteresis.Value) - 1, 0.5) : (double?)null;
                valid &= InferiorThreshold <= maxInferiorSoglia;
            }
            else
            {
                // Every other function only bounds the superior threshold to 2 to 160.
                valid &= SuperiorThreshold >= 2 && SuperiorThreshold <= 160;
            }
            // Functions from IV to IIIpIII in enum numeric order also need hysteresis at most
            // superior − 1; a null hysteresis fails this.
            if ((Function >= Device7051Function.IV) && (Function <= Device7051Function.IIIpIII))
            {
                valid &= Hysteresis <= (SuperiorThreshold - 1);
            }
            // Inhibition time is checked against 1 to 400 and delay time against 1 to 300.
            valid &= InibitionTime.Validate(1, 400);
            valid &= DelayTime.Validate(1, 300);

            return valid;
        }
    }

    public class Device7051Serializer : DeviceNfcFinderSerializer
    {
        public override bool CheckTag(string tag)
        {
            return DeviceInfo.Is7051FamilyTag(tag);
        }

        public override int InfoOffset
        {
            get { return 0; }
        }

        public override int ReadOffset
        {
            get { return 32; }
        }

        public override int WriteOffset
        {
            get { return 16 * 16; }
        }

        public override int ConfigSize
        {
            get { return 16; }
        }

        public override byte[] Serialize(DeviceNfc data, NfcCommand? command, string pin, byte[] startingBuffer = null, bool toInnerRepresentation = false, ILogger logger = null)
        {
            //CHECKS
            if (!(data is Device7051Data))
                throw new ArgumentNullException("Data to serialize is not an instance of Device7051Data.");
            if (!command.HasValue)
                throw new ArgumentNullException(nameof(command));

            //TYPEDEFS
            var typedData = data as Device7051Data;

            //VALIDATION
            if (!(data as Device7051Data).IsValid())
                throw new InvalidOperationException("Device7051Data is not valid.");

            //SERIALIZATION
            byte[] bytes = base.Serialize(data, command, pin);
            // Byte 0 holds the command code.
            bytes[0] = (byte)command.Value;

            BitUtils.PutInt16((int)typedData.Function, bytes, 4);
            // Thresholds are stored ×100, for example 160 becomes 16000 and 20.5 becomes 2050; a
            // null inferior or hysteresis is written as 0.
            BitUtils.PutInt16(typedData.SuperiorThreshold * 100, bytes, 6);
            var inferior = typedData.InferiorThreshold ?? 0;
            BitUtils.PutInt16((int)(inferior * 100), bytes, 8);
            var hysteresis = typedData.Hysteresis ?? 0;
            BitUtils.PutInt16(hysteresis * 100, bytes, 10);
            BitUtils.PutInt16(typedData.InibitionTime.Value * 100, bytes, 12);
            BitUtils.PutInt16(typedData.DelayTime.Value * 100, bytes, 14);
            // The CRC16 covers the finished buffer, so it must be written after every field.
            BitUtils.PutInt16(BitUtils.CRC16(bytes), bytes, 2);

            return bytes;
        }

        public override DeviceNfc Deserialize(byte[] config, string tag = null, ILogger logger = null)
        {
            // A config shorter than 16 bytes is rejected.
            if (config.Length < ConfigSize)
                throw new ArgumentNullException("config");

            var res = new Device7051Data();

            res.Function = (Device7051Function)BitUtils.GetInt16(config, 4);
            // Integer division drops fractions for superior, hysteresis and both timers, while
            // inferior divides by 100.0 and keeps them, so 2050 reads back as 20.5.
            res.SuperiorThreshold = BitUtils.GetInt16(config, 6) / 100;
            res.InferiorThreshold = BitUtils.GetInt16(config, 8) / 100.0;
            res.Hysteresis = BitUtils.GetInt16(config, 10) / 100;
            res.InibitionTime = new SmartTimerTime(BitUtils.GetInt16(config, 12) / 100, SmartTimerScale.Decisecond);
            res.DelayTime = new SmartTimerTime(BitUtils.GetInt16(config, 14) / 100, SmartTimerScale.Decisecond);

            return res;
        }

        public override DeviceNfc JsonToData(string config)
        {
            return JsonSupport.Deserialize<Device7051Data>(config);
        }

        public override NfcCommand GetNfcCommand(DeviceNfc data)
        {
            // Every data instance maps to UpdateParameters.
            return NfcCommand.UpdateParameters;
        }
    }
}
