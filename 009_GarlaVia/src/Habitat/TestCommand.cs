/*
 * Holds one command of a test. On first read, its text Type becomes a CommandType and the result
 * is cached. Validate checks the command's fields against a device that was looked up.
 */
using System;

namespace GarlaVia.Habitat
{
    public class TestCommand
    {
        /// <summary>
        /// Sleep has no explicit value, so it is 0, just below On = 1.
        /// </summary>
        public enum CommandType
        {
            Sleep,
            On = 1,
            Off = 2,
            Set = 3
        }

        /// <summary>
        /// This stays null until TypeEnum is read. After the first successful read, later changes
        /// to Type are not seen.
        /// </summary>
        private CommandType? typeEnum = null;


        public string DeviceHandle { get; set; }

        public string Type { get; set; }

        public CommandType TypeEnum
        {
            get
            {
                if (!typeEnum.HasValue)
                {
                    // Both sides are upper-cased, so "on", "ON" and "On" all give On. A null Type
                    // throws here instead.
                    if (Type.ToUpper() == CommandType.Sleep.ToString().ToUpper())
                    {
                        typeEnum = CommandType.Sleep;
                    }
                    else if (Type.ToUpper() == CommandType.On.ToString().ToUpper())
                    {
                        typeEnum = CommandType.On;
                    }
                    else if (Type.ToUpper() == CommandType.Off.ToString().ToUpper())
                    {
                        typeEnum = CommandType.Off;
                    }
                    else if (Type.ToUpper() == CommandType.Set.ToString().ToUpper())
                    {
                        typeEnum = CommandType.Set;
                    }
                    if (!typeEnum.HasValue)
                    {
                        // Any other text, such as "toggle", fails here and leaves the cache empty,
                        // so every later read throws again.
                        throw new InvalidOperationException($"Command Type [{Type}] not handled");
                    }
                }
                return typeEnum.Value;
            }
        }

        public int Time { get; set; }
        public int Channel { get; set; }
        public int Value { get; set; }
        public int? Counter { get; set; }

        /// <summary>
        /// Every type needs Time of at least 1. Only On and Off demand a device, so Sleep and Set
        /// pass with a null device. An unknown Type throws at the first TypeEnum read.
        /// </summary>
        public void Validate(IDevice device)
        {
            if (Time < 1)
            {
                throw new Exception($"{TypeEnum} command must have a positive {nameof(Time)} value");
            }
            if (TypeEnum == CommandType.On || TypeEnum == CommandType.Off)
            {
                if (device == null)
                {
                    throw new Exception($"{TypeEnum} command must have a valid (existing) device handle.");
                }
            }
        }
    }
}
