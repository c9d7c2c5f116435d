/*
 * Holds the fixed function tables for the 15xx family as code and tag pairs and looks them up by
 * device tag. Tags "1571" and "1521" share one table and "1521LED" has its own; any other tag
 * raises NotSupportedException. A function's position is its index in the table, which here equals
 * its code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarlaVia {
    public class Device15xxFunction {
        public readonly int Code;
        public readonly string Tag;

        public Device15xxFunction(int code, string tag) {
            Code = code;
            Tag = tag;
        }

        /// <summary>
        /// SingleOrDefault returns null when no entry has the code. Codes are unique within each
        /// table, so the duplicate case cannot arise.
        /// </summary>
        public static Device15xxFunction GetByCode(string tag, int code) {
            switch (tag) {
                case "1571":
                case "1521":
                    return functions1571.SingleOrDefault(x => x.Code == code);
                case "1521LED":
                    return functions1521led.SingleOrDefault(x => x.Code == code);
                default:
                    throw new NotSupportedException("unknown tag: " + tag);
            }
        }

        /// <summary>
        /// Returns the shared static array itself as the list.
        /// </summary>
        public static IList<Device15xxFunction> ByPosition(string tag, int channel = 1) {
            switch (tag) {
                case "1571":
                case "1521":
                    return functions1571;
                case "1521LED":
                    return functions1521led;
                default:
                    throw new NotSupportedException("unknown tag: " + tag);
            }
        }

        /// <summary>
        /// IndexOf compares by reference, since Equals is not overridden here. So only instances
        /// taken from these tables are found; a new instance with the same code, or null, maps to
        /// 0. Example: GetPosition(GetByCode("1571", 4), "1571") gives 4.
        /// </summary>
        public static int GetPosition(Device15xxFunction function, string tag, int channel = 1) {
            var index = ByPosition(tag, channel).IndexOf(function);
            return (index < 0) ? 0 : index;
        }

        // order matters
        private static Device15xxFunction[] functions1571 = new Device15xxFunction[] {
            new Device15xxFunction(0, "LEDRC1"),
            new Device15xxFunction(1, "LEDRC2"),
            new Device15xxFunction(2, "LED3"),
            new Device15xxFunction(3, "LED4"),
            new Device15xxFunction(4, "CFL1"),
            new Device15xxFunction(5, "CFL2"),
            new Device15xxFunction(6, "L"),
            new Device15xxFunction(7, "AUTO"),
        };

        private static Device15xxFunction[] functions1521led = new Device15xxFunction[] {
            new Device15xxFunction(0, "LOW"),
            new Device15xxFunction(1, "MED"),
            new Device15xxFunction(2, "HIGH"),
        };

        /// <summary>
        /// Static initializers run in textual order, so this field must stay below both tables;
        /// placed above them, Concat would receive null and the type initializer would throw.
        /// </summary>
        private static readonly Device15xxFunction[] functions =
            functions1571.Concat(functions1521led).ToArray();
    }
}
