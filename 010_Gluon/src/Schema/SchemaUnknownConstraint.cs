using System.Text;

namespace Gluon.Schema
{
    /// <summary>Represents a constraint of unknown type (e.g. a check constraint).</summary>
    public class SchemaUnknownConstraint : SchemaConstraint
    {
        /// <summary>Creates a new instance.</summary>
        public SchemaUnknownConstraint(string name)
            : base(SchemaConstraintCategory.Check, name, null)
        {
        }

        /// <summary>Returns short display string which includes type, name and other key elements of this constraint (e.g. list of columns covered by it).</summary>
        /// <returns> 
        /// Returns "[CONSTRAINT name UNKNOWN]";
        /// </returns>
        public override string ToString()
        {
            // The category stored is Check, but the text always says UNKNOWN.
            return new StringBuilder().Append("[CONSTRAINT ").Append(Name)
                .AppendFormat(" UNKNOWN")
                .Append(']').ToString();
        }
    }
}
