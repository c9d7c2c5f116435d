/*
 * Represents one of two channel functions, "STANDARD" with code 0 or "SCENARIO" with code 1, and
 * compares them by value. The constructor and both implicit conversions accept only those tags or
 * codes and throw NotSupportedException for anything else, so Code and Tag always match. Each
 * conversion builds a new instance, so equality rests on Equals and ==, not on reference identity.
 */
using System;

namespace GarlaVia {
    public class Device1YxxFunction {
        private static Device1YxxFunction[] functions = new Device1YxxFunction[] {
            new Device1YxxFunction("STANDARD"),
            new Device1YxxFunction("SCENARIO")
        };

        public int Code { get; }
        public string Tag { get; }

        public Device1YxxFunction(string tag) {
            Tag = tag;
            switch (tag) {
                case "STANDARD": Code = 0; break;
                case "SCENARIO": Code = 1; break;
                default: throw new NotSupportedException("Tag " + tag + " not handled.");
            }
        }

        public override string ToString() {
            return Tag;
        }

        /// <summary>
        /// Lets a string be assigned directly, e.g. Device1YxxFunction f = "SCENARIO";
        /// </summary>
        public static implicit operator Device1YxxFunction(string tag) {
            switch (tag) {
                case "STANDARD": return new Device1YxxFunction(tag);
                case "SCENARIO": return new Device1YxxFunction(tag);
                default: throw new NotSupportedException("Tag " + tag + " not handled.");
            }
        }

        public static implicit operator Device1YxxFunction(int code) {
            switch (code) {
                case 0: return new Device1YxxFunction("STANDARD");
                case 1: return new Device1YxxFunction("SCENARIO");
                default: throw new NotSupportedException(String.Format("Code {0} not handled.", code));
            }
        }

        public override bool Equals(object obj) {
            return Equals(obj as Device1YxxFunction);
        }

        /// <summary>
        /// Two functions are equal when the other is non-null, has exactly the same run-time type
        /// and has the same Code. For example, (Device1YxxFunction)"SCENARIO" equals
        /// (Device1YxxFunction)1.
        /// </summary>
        public bool Equals(Device1YxxFunction f) {
            if (f is null) {
                return false;
            }

            // optimization for a common success case
            if (ReferenceEquals(this, f)) {
                return true;
            }

            // if run-time types are not exactly the same, this is not compatible type
            if (GetType() != f.GetType()) {
                return false;
            }

            return f.Code == Code;
        }

        /// <summary>
        /// Including Tag stays consistent with Equals because each Code has exactly one Tag.
        /// </summary>
        public override int GetHashCode() => (Code, Tag).GetHashCode();

        /// <summary>
        /// Handles null on either side, so Equals is never called on a null reference.
        /// </summary>
        public static bool operator ==(Device1YxxFunction lhs, Device1YxxFunction rhs) {
            if (lhs is null) {
                if (rhs is null) {
                    return true;
                }
                // only left side is null
                return false;
            }
            // equals handles case of null on right side 
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Device1YxxFunction lhs, Device1YxxFunction rhs) => !(lhs == rhs);
    }
}
