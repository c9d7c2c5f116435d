using Gluon.Extensions;

namespace Gluon.Schema
{
    /// <summary>
    /// Category describing the constrains set by this class
    /// </summary>
    public enum SchemaConstraintCategory
    {
        /// <summary>
        /// Unknown constraint.
        /// </summary>
        Unknown,

        /// <summary>
        /// A primary key constraint.
        /// </summary>
        PrimaryKey,

        /// <summary>
        /// A foreign key constraint.
        /// </summary>
        ForeignKey,

        /// <summary>
        /// A universal candidate key constraint.
        /// </summary>
        Unique,

        /// <summary>
        /// A check constraint.
        /// </summary>
        Check,

        /// <summary>
        /// Some other kind of constraint.
        /// </summary>
        Other,

        /// <summary>
        /// The widest spectrum of constraints
        /// </summary>
        Any = Unknown
    }
}
