using System.Collections.Generic;
using Gluon.Model;
using Gluon.Schema;

namespace Gluon.Migrations
{
    /// <summary>
    /// The schema of a database
    /// </summary>
    public class SchemaBuilder
    {
        /// <summary>
        /// Collected tables stay private to this builder.
        /// </summary>
        readonly List<SchemaTable> tables = new List<SchemaTable>();

        /// <summary>
        /// Derive the type of a column from a <see cref="MetaProperty"/>
        /// </summary>
        /// <param name="property">The property to derive the column from</param>
        public virtual SchemaColumn DeriveColumn(MetaProperty property)
        {
            // Returns null for every property; derived builders must override this to produce
            // columns.
            return null;
        }
    }
}
