/*
 * Groups fixed bounds, scale factors, field lengths, a lock marker character and nine Guid
 * identifiers as static read-only values with no behavior.
 */
using System;

namespace GarlaVia {
    public static class Device1851Data {
        // lock characters
        public static readonly char LockIndicator = '*';

        /// <summary>
        /// Lux, Crepu and Tempo each come as a Min, Max and Factor, while Sensi has bounds only.
        /// Being static readonly rather than const, these are read at run time, so changed values
        /// reach callers in other assemblies without recompiling them.
        /// </summary>
        public static readonly int LuxMin = 4;
        public static readonly int LuxMax = 1000;
        public static readonly int LuxFactor = 4;

        public static readonly int CrepuMin = 4;
        public static readonly int CrepuMax = 1000;
        public static readonly int CrepuFactor = 4;

        public static readonly int TempoMin = 12;
        public static readonly int TempoMax = 1500;
        public static readonly int TempoFactor = 6;

        public static readonly int SensiMin = 1;
        public static readonly int SensiMax = 5;

        public static readonly int NameLength = 14;
        public static readonly int PinLength = 4;

        // UUID
        public static readonly Guid UuidDevice = new Guid("f000fff0-0451-4000-b000-000000000000");

        public static readonly Guid UuidTrimLux = new Guid("f000fff1-0451-4000-b000-000000000000");
        public static readonly Guid UuidTrimSensi = new Guid("f000fff2-0451-4000-b000-000000000000");
        public static readonly Guid UuidTrimTempo = new Guid("f000fff3-0451-4000-b000-000000000000");

        public static readonly Guid UuidValRele = new Guid("f000fff4-0451-4000-b000-000000000000");
        public static readonly Guid UuidValPiro = new Guid("f000fff5-0451-4000-b000-000000000000");
        public static readonly Guid UuidValCrepu = new Guid("f000fff6-0451-4000-b000-000000000000");

        public static readonly Guid UuidPin = new Guid("f000fff7-0451-4000-b000-000000000000");
        public static readonly Guid UuidName = new Guid("f000fff8-0451-4000-b000-000000000000");
    }
}
