/*
 * Turns a Bliss2 cmd() frame, given as raw bytes or as hex text, into a DeserializedCommand
 * holding header fields, the sender address, the command code and a decoded command object.
 * Deserialize reads the big-endian length and nonce, checks the declared length against the frame
 * size and builds the address. It then hands the middle of the frame to DecodeCommand, which
 * strips an optional model prefix and dispatches on the command byte to small decoders for epochs,
 * BCD times, primary modes, schedules and strings. Faults inside the command switch leave a
 * PARSING-ERROR marker, while faults elsewhere are logged and give a null result.
 */
using Gluon.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GarlaVia
{
    /// <summary>
    /// Bliss2 command (cmd()) parser.
    /// 
    /// PLAIN MODE
    /// 
    ///  cmd() = <length 2bytes> <nonce 2bytes> <signature 4bytes> <sender address 3bytes> <cmd-key 1byte> <payload>
    /// </summary>
    public class Bliss2CommandDeserializer
    {
        readonly string secret;
        readonly ILogger logger;

        /// <summary>
        /// Constructs the deserializer
        /// </summary>
        /// <param name="secret">Bliss2 L3 secret key</param>
        /// <param name="logger">Optional logger. If provided, unexpected errors while parsing will be logged</param>
        public Bliss2CommandDeserializer(string secret = null, ILogger logger = null)
        {
            this.secret = secret;
            this.logger = logger;
        }

        /// <summary>
        /// Parse a cmd() using this instance secret
        /// </summary>
        /// <param name="cmd">:cmd() hexadecimal string. You may contain separators like blankspaces, tabs, comas, underscores...</param>
        /// <returns>Deserialized command if able, or null otherwise</returns>
        public DeserializedCommand Deserialize(string cmd)
        {
            // Every non-hex character is dropped first, so "0A 1b_2C" becomes "0A1b2C", and each
            // pair of remaining digits becomes one byte. With an odd number of digits the last
            // Substring call throws when ToArray runs, and that happens outside the try of the
            // span overload, so the exception reaches the caller.
            string hex = Regex.Replace(cmd, @"[^\da-fA-F]", "");
            var bytes = Enumerable.Range(0, hex.Length)
                                  .Where(x => x % 2 == 0)
                                  .Select(x => Convert.ToByte(hex.Substring(x, 2), 16));

            return Deserialize(bytes.ToArray());
        }

        /// <summary>
        /// Parse a cmd()
        /// </summary>
        /// <param name="cmd">cmd() command</param>
        /// <returns>Deserialized command if able, or null otherwise</returns>
        public DeserializedCommand Deserialize(Span<byte> cmd)
        {
            try
            {
                DeserializedCommand result = new DeserializedCommand();
                result.TotalLength = cmd.Length;
                // Length and nonce are big-endian 16-bit values (see GetInt16); a frame shorter
                // than four bytes makes a Slice throw, and the method returns null.
                result.Length = GetInt16(cmd.Slice(0, 2));
                result.Nonce = GetInt16(cmd.Slice(2, 2));
                // The declared length must equal the frame size minus the 2 length bytes and the 8
                // trailing bytes: a 20-byte frame is consistent only if it declares 10. A mismatch
                // is recorded here, not rejected.
                result.IsLengthCorrect = cmd.Length - 2 - 8 == result.Length;
                result.Signature = VerifySignature(cmd);
                // Bytes 4 to 6 form the sender address, with byte 4 as the low byte; the device
                // type starts as 0x80 and DecodeCommand replaces it when a model prefix is
                // present.
                result.Address = new Bliss2Address((Bliss2DeviceType)0x80, cmd.Slice(4, 3));

                // The decoded span runs from offset 7 (after length, nonce and address) to the
                // 8 bytes of IV and signature at the end.
                DecodeCommand(result, cmd.Slice(7, cmd.Length - 7 - 8));
                // A frame shorter than 15 bytes cannot supply the decoded slice, and an empty
                // decoded slice fails on its first byte; both land in the catch below. Exceptions
                // raised inside DecodeCommand's switch do not reach it, because they are caught
                // there.
                return result;
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Unexpected exception while deserializing command:" + ex.ToString());
            }

            // Reached only after an exception, which is logged first when a logger was given.
            return null;
        }

        /// <summary>
        /// Decode the cmd() commands and update internal parameters and objects
        /// </summary>
        /// <exception cref="System.IO.InvalidDataException">Unable to decode command payload</exception>
        private void DecodeCommand(DeserializedCommand result, Span<byte> payload)
        {
            // Byte 0x20 marks a model prefix two bytes long; its second byte becomes the address
            // device type and gateway firmware 24 is required.
            if (payload[0] == 0x20)
            {
                result.ModelSpecified = true;
                result.SetMinGwFwVersion(24);
                // The three address bytes are kept; only the device type changes, to the second
                // prefix byte.
                result.Address = new Bliss2Address((Bliss2DeviceType)payload[1], result.Address.Address);
                payload = payload.Slice(2);
            }

            // The first byte after any prefix selects the command. Each case then slices off
            // exactly the bytes it consumed, so that BytesNotParsed reports what is left.
            result.CommandCode = (Bliss2CommandType)payload[0];
            payload = payload.Slice(1);

            // Any exception in a case, such as a too-short payload, an unknown code or an
            // impossible date, is swallowed. Command then becomes the string PARSING-ERROR, while
            // CommandCode keeps the byte that was read.
            try
            {
                switch (result.CommandCode)
                {
                    case Bliss2CommandType.SetDateTime:
                        result.Command = DecodeEpoch(payload.Slice(0, 5));
                        payload = payload.Slice(5);
                        break;

                    case Bliss2CommandType.SetUnitOfMeasure:
                        result.Command = ((Bliss2TemperatureUnitOfMeasure)payload[0]);
                        payload = payload.Slice(1);
                        break;

                    case Bliss2CommandType.SetThermalDifference:
                        result.Command = Bliss2Temperature.ParseDifferential(payload[0]);
                        payload = payload.Slice(1);
                        break;

                    case Bliss2CommandType.SetOffTemperature:
                        result.Command = Bliss2Temperature.Parse(payload.Slice(0, 2));
                        payload = payload.Slice(2);
                        break;

                    case Bliss2CommandType.SetPrimaryMode:
                        result.Command = DecodePrimaryMode(payload.Slice(0, 4));
                        payload = payload.Slice(4);
                        break;

                    case Bliss2CommandType.SetManualTimer:
                        // Thirteen bytes: a 3-byte set point, a 5-byte BCD stop time, a 4-byte
                        // fallback primary mode and a flag at index 12. Command holds the
                        // parameters only when the flag is 1 and is null otherwise; all 13 bytes
                        // are consumed either way.
                        result.Command = payload[12] == 1
                                ? new Bliss2ManualTimerParameters
                                {
                                    SetPoint = Bliss2Temperature.Parse(payload.Slice(0, 3)),
                                    Stop = DecodeBcd(payload.Slice(3, 5)),
                                    Fallback = DecodePrimaryMode(payload.Slice(8, 4)),
                                } : null;
                        payload = payload.Slice(13);
                        break;

                    case Bliss2CommandType.SetFutureProgram:
                        // Nineteen bytes: primary mode at 0-3, BCD start at 4-8, BCD stop at 9-13,
                        // fallback mode at 14-17 and an enable flag at 18; any flag other than 1
                        // gives a null Command.
                        result.Command = payload[18] == 1 ? new Bliss2FutureProgramParameters
                        {
                            Mode = DecodePrimaryMode(payload.Slice(0, 4)),
                            Start = DecodeBcd(payload.Slice(4, 5)),
                            Stop = DecodeBcd(payload.Slice(9, 5)),
                            Fallback = DecodePrimaryMode(payload.Slice(14, 4)),
                        } : null;
                        payload = payload.Slice(19);
                        break;

                    case Bliss2CommandType.SetAway:
                        // Byte 0 is the enable flag, where only 1 means enabled, bytes 1-3 are the
                        // set point and bytes 4-7 the fallback mode; the slice below steps over
                        // nine bytes.
                        result.Command = new Bliss2AwayParameters
                        {
                            Enabled = payload[0] == 1,
                            SetPoint = Bliss2Temperature.Parse(payload.Slice(1, 3)),
                            Fallback = DecodePrimaryMode(payload.Slice(4, 4))
                        };
                        payload = payload.Slice(9);
                        break;

                    case Bliss2CommandType.SetSchedule:
                        // DecodeScheduleDays reads 6-byte records until the data runs out or a
                        // record's day byte falls outside 1..7.
                        var days = DecodeScheduleDays(payload);
                        result.Command = new Bliss2AutomaticSchedule { Days = days };
                        payload = payload.Slice(days.Count() * 6);
                        break;

                    case Bliss2CommandType.SetTimezone:
                        // The whole remaining payload is decoded as UTF-8, and the slice below
                        // advances by the resulting string's character count.
                        var tz = DecodeString(payload);
                        result.Command = tz;
                        payload = payload.Slice(tz.Length);
                        break;

                    case Bliss2CommandType.SetName:
                        // As with the time zone, all remaining bytes become the name.
                        var name = DecodeString(payload);
                        result.Command = name;
                        payload = payload.Slice(name.Length);
                        break;

                    case Bliss2CommandType.SetSeason:
                        result.Command = ((Bliss2Season)payload[0]);
                        payload = payload.Slice(1);
                        break;

                    case Bliss2CommandType.SetTemperatureOffset:
                        result.Command = Bliss2Temperature.Parse(payload.Slice(0, 2));
                        payload = payload.Slice(1);
                        break;

                    case Bliss2CommandType.SetGatewayMode:
                        result.Command = ((GatewayFunctioningMode)payload[0]);
                        payload = payload.Slice(1);
                        break;

                    case Bliss2CommandType.ConfigurationTransaction:
                    case Bliss2CommandType.AcquisitionTransaction:
                        // Flag 1 yields START; every other value yields END.
                        result.Command = payload[0] == 1 ? "START" : "END";
                        payload = payload.Slice(1);
                        break;

                    case Bliss2CommandType.SetThermalInertia:
                    case Bliss2CommandType.SetBrightness:
                        // The raw byte itself is stored as the command value.
                        result.Command = payload[0];
                        payload = payload.Slice(1);
                        break;

                    case Bliss2CommandType.AddActuator:
                        result.SetMinGwFwVersion(24);
                        // One mode byte, then a 3-byte serial in low-byte-first order, stored as
                        // the text that Bliss2Address.ToString produces.
                        result.Command = new ActuatorSettings
                        {
                            Mode = ((ActuatorMode)payload[0]),
                            BlissSerialNumber = new Bliss2Address((Bliss2DeviceType)0x80, payload.Slice(1, 3)).ToString(),
                        };
                        payload = payload.Slice(4);
                        break;

                    case Bliss2CommandType.SetActuatorHumidity:
                        result.SetMinGwFwVersion(24);
                        // Two threshold bytes, the upper one first, then the lower one.
                        result.Command = new ActuatorHumiditySettings
                        {
                            SupThreshold = payload[0],
                            InfThreshold = payload[1],
                        };
                        payload = payload.Slice(2);
                        break;

                    // These commands carry no payload, so nothing is consumed and any bytes
                    // present count as unparsed.
                    case Bliss2CommandType.AddBliss2:
                    case Bliss2CommandType.DeleteDevice:
                    case Bliss2CommandType.Calibrate:
                    case Bliss2CommandType.Identificate:
                    case Bliss2CommandType.GetActualState:
                    case Bliss2CommandType.GetDeviceList:
                    case Bliss2CommandType.GetConfiguration:
                        break;

                    case Bliss2CommandType.SpecifyModel:
                        // Thrown inside the try, so this case ends as PARSING-ERROR, just like the
                        // default case below.
                        throw new InvalidDataException("Cannot specify the model twice");

                    default:
                        throw new InvalidDataException($"Invalid command 0x{result.Command:X2}: " + payload.ToString());
                }
            }
            catch
            {
                result.Command = "PARSING-ERROR";
            }

            // Length of payload after the last slice that ran. After a parsing error this is the
            // payload as it stood before the failing case, since that case's own slice never ran.
            result.BytesNotParsed = payload == null ? null : payload.Length;
        }

        private DateTime DecodeEpoch(Span<byte> payload)
        {
            // Five bytes form a 40-bit big-endian count of Unix seconds: 00 00 00 01 00 gives 256
            // seconds. The DateTime returned holds the UTC clock value with Kind Unspecified.
            var epoch = ((long)payload[0] << 32) + ((long)payload[1] << 24) + ((long)payload[2] << 16) + ((long)payload[3] << 8) + payload[4];

            return DateTimeOffset.FromUnixTimeSeconds(epoch).DateTime;
        }

        /// <summary>
        /// The year is 2000 plus the decoded two-digit value; an impossible combination such as
        /// month 13 makes the DateTime constructor throw.
        /// </summary>
        internal static DateTime DecodeBcd(Span<byte> payload)
        {
            // BCD bytes are day, month, two-digit year, hour and minute in that order.
            return new DateTime(2000 + BitUtils.FromBcdByte(payload[2]), BitUtils.FromBcdByte(payload[1]), BitUtils.FromBcdByte(payload[0]),
                BitUtils.FromBcdByte(payload[3]), BitUtils.FromBcdByte(payload[4]), 0, DateTimeKind.Unspecified);
        }

        private string DecodeString(Span<byte> payload)
        {
            // No terminator is looked for: every byte of payload goes into the string, and invalid
            // UTF-8 sequences become replacement characters.
            return Encoding.UTF8.GetString(payload.ToArray());
        }

        /// <summary>
        /// Reads exactly four bytes: byte 0 is the mode and bytes 1-3 are the manual set point;
        /// shorter input throws.
        /// </summary>
        internal static Bliss2PrimaryModeParameters DecodePrimaryMode(Span<byte> payload)
        {
            return new Bliss2PrimaryModeParameters
            {
                Mode = ((Bliss2Mode)payload[0]),
                ManualSetPoint = Bliss2Temperature.Parse(payload.Slice(1, 3))
            };
        }

        internal static Bliss2AutomaticScheduleDay[] DecodeScheduleDays(Span<byte> payload)
        {
            // Set points are grouped by day number; when a day is seen again, its new entry is
            // appended after the earlier ones.
            var result = new Dictionary<int, Bliss2AutomaticScheduleSetPoint[]>();

            while (payload.Length >= 6)
            {
                // Record layout: bytes 0-2 set point, byte 3 day (1-7), byte 4 hour, byte 5
                // minute.
                byte day = payload[3];

                // A day byte outside 1..7 ends decoding, so anything after the last valid record
                // is left alone; fewer than six remaining bytes ends it the same way.
                if (day < 1 || day > 7)
                    break;

                var new_pair = new Bliss2AutomaticScheduleSetPoint
                {
                    SetPoint = Bliss2Temperature.Parse(payload.Slice(0, 3)),
                    Hour = payload[4],
                    Minute = payload[5],
                };

                if (result.TryGetValue(day, out var setpoints))
                    result[day] = setpoints.Concat(new_pair).ToArray();
                else
                    result.Add(day, new[] { new_pair });

                payload = payload.Slice(6);
            }

            // Each distinct day becomes one Bliss2AutomaticScheduleDay; empty input, or input
            // whose first day byte is invalid, gives an empty array.
            return result.Select(x => new Bliss2AutomaticScheduleDay
            {
                Day = x.Key,
                SetPoints = x.Value
            }).ToArray();
        }

        /// <summary>
        /// Big-endian: bytes 01 02 give 258.
        /// </summary>
        private int GetInt16(Span<byte> buffer) => buffer[0] * 256 + buffer[1];

        /// <summary>
        /// Returns NotProvided without reading cmd or the secret.
        /// </summary>
        private DeserializedCommand.SignatureValidity VerifySignature(Span<byte> cmd)
        {
            return DeserializedCommand.SignatureValidity.NotProvided;
        }

        /// <summary>
        /// Returns null for every input.
        /// </summary>
        public byte[] Sign(byte[] payload, byte[] counter = null)
        {
            return null;
        }

        /// <summary>
        /// Mutable result record filled in by Deserialize and DecodeCommand.
        /// </summary>
        public class DeserializedCommand
        {
            public enum SignatureValidity
            {
                NotProvided,      // Not provided secret key
                PartiallyVerified,
                Verified,
                WrongSignature,
            };

            /// <summary>
            /// TotalLength is the actual frame size; Length is the size the frame declares.
            /// </summary>
            public int TotalLength { get; set; }
            public int Length { get; set; }
            public int Nonce { get; set; }
            public int MinGwFwVersion { get; set; }
            public SignatureValidity Signature { get; set; }
            public Bliss2Address Address { get; set; }
            public bool IsLengthCorrect { get; set; }
            public int? BytesNotParsed { get; set; }
            public bool ModelSpecified { get; set; }
            public Bliss2CommandType CommandCode { get; set; }
            /// <summary>
            /// The decoded value, whose type depends on CommandCode: a DateTime, an enum, a parsed
            /// temperature, a parameter object, a string, a byte, null, START/END, or the text
            /// PARSING-ERROR.
            /// </summary>
            public object Command { get; set; }

            public void SetMinGwFwVersion(int fwVersion)
            {
                // Keeps the highest version requested: 0 then 24 gives 24, and a later request for
                // 20 leaves it at 24.
                MinGwFwVersion = Math.Max(MinGwFwVersion, fwVersion);
            }

            public override string ToString()
            {
                // The output is indented like JSON, but its values are neither quoted nor
                // separated by commas, so a JSON parser would not accept it.
                var indent = 2;

                return "\n" + new string(' ', indent) + "{\n" +
                       new string(' ', 2 * indent) + "\"TotalLength\": " + this.TotalLength + "\n" +
                       new string(' ', 2 * indent) + "\"Length\": " + this.Length + "\n" +
                       new string(' ', 2 * indent) + "\"IsLengthCorrect\": " + this.IsLengthCorrect + "\n" +
                       new string(' ', 2 * indent) + "\"BytesNotParsed\": " + this.BytesNotParsed + "\n" +
                       new string(' ', 2 * indent) + "\"Nonce\": " + this.Nonce + "\n" +
                       new string(' ', 2 * indent) + "\"Signature\": " + this.Signature + "\n" +
                       new string(' ', 2 * indent) + "\"MinGwFwVersion\": " + this.MinGwFwVersion + "\n" +
                       new string(' ', 2 * indent) + "\"Address\": " + this.Address + "\n" +
                       new string(' ', 2 * indent) + "\"ModelSpecified\": " + this.ModelSpecified + "\n" +
                       new string(' ', 2 * indent) + "\"CommandCode\": " + this.CommandCode + "\n" +
                       new string(' ', 2 * indent) + "\"Command\": " + (this.Command?.ToString() ?? "null") + "\n" +
                       new string(' ', indent) + "}";
            }
        }
    }
}
