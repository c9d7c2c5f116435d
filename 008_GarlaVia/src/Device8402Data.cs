/*
 * Holds two timer channels, created in the constructor so neither starts out null; IsValid ignores
 * the logger and is true only when both channels validate.
 */
using Microsoft.Extensions.Logging;

namespace GarlaVia
{
    public class Device8402Data : DeviceNfc
    {
        
        public SmartTimerCommand Channel1 { get; set; }
        public SmartTimerCommand Channel2 { get; set; }

        public Device8402Data()
        {
            Channel1 = new SmartTimerCommand();
            Channel2 = new SmartTimerCommand();

        }

        public override bool IsValid(ILogger? logger = null)
        {
            return Channel1.Validate() && Channel2.Validate();
        }
    }
}
