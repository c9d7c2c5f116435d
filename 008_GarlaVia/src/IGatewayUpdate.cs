/*
 * Key type names as string constants, plus a plain record of a gateway update's state, percentage
 * and timestamp whose ToString prints all three.
 */
using System;

namespace GarlaVia
{
    public static class KeyType
    {
        /// <summary>
        /// Apart from Gateway these values equal PlantKey's Type constants; a type compared against
        /// PlantKey.Type must match exactly, case included.
        /// </summary>
        public static readonly string Master = "AES128/MASTER";
        public static readonly string Slave = "AES128/SLAVE";
        public static readonly string Scenario = "AES128/SCENARIO";
        public static readonly string Enocean = "AES128/ENOCEAN";
        public static readonly string Gateway = "AES128/GATEWAY";
        public static readonly string FinderButton = "AES128/FINDERBUTTON";
    }
    
    public class GatewayUpdate
    {
        public GatewayUpdateState State { get; set; }
        public int Percentage { get; set; }
        public DateTime Timestamp { get; set; }
        
        public override string ToString()
        {
            return $"[State={State}, Percentage={Percentage}, Timestamp={Timestamp}]";
        }
    }
}
