using System;
using System.Collections.Generic;

namespace Gluon.Schema
{
    /// <summary>
    /// Represents a database.
    /// </summary>
    /// <seealso cref="SchemaElement" />
    public class SchemaDatabase : SchemaElement
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="encodingName">Name of the encoding.</param>
        /// <param name="ownerName">Name of the owner.</param>
        /// <param name="tables">The tables.</param>
        /// <param name="views">The views.</param>
        /// <param name="functions">The functions.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> or <paramref name="tables"/> is <see langword="null"/>.</exception>
        public SchemaDatabase(string name, string encodingName, string ownerName, IEnumerable<SchemaTable> tables, IEnumerable<SchemaView> views, IEnumerable<SchemaFunction> functions)
            : base(name)
        {
            // Views and functions must not be null either: the collection constructors below throw
            // for them too.
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            Name = name;
            EncodingName = encodingName;
            OwnerName = ownerName;
            // The constructor taking IEnumerable is used, so each list is copied into an array.
            Tables = new SchemaCollection<SchemaTable>(tables);
            Views = new SchemaCollection<SchemaView>(views);
            Functions = new SchemaCollection<SchemaFunction>(functions);
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <param name="tables">The tables.</param>
        /// <param name="views">The views.</param>
        /// <param name="functions">The functions.</param>
        /// <exception cref="ArgumentNullException"><paramref name="database"/> or <paramref name="tables"/> is <see langword="null"/>.</exception>
        public SchemaDatabase(SchemaDatabaseInfo database, IEnumerable<SchemaTable> tables, IEnumerable<SchemaView> views, IEnumerable<SchemaFunction> functions)
            : this(database.Name, database.EncodingName, database.OwnerName, tables, views, functions)
        { }

        /// <summary>
        /// Gets teh database name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; }

        /// <summary>
        /// Gets the encoding used in this database.
        /// </summary>
        /// <value>
        /// Name of the encoding.
        /// </value>
        public string EncodingName { get; }

        /// <summary>
        /// Gets the name of the owner.
        /// </summary>
        /// <value>
        /// Name of the owner.
        /// </value>
        public string OwnerName { get; }

        /// <summary>
        /// Gets the tables.
        /// </summary>
        /// <value>
        /// The tables.
        /// </value>
        public SchemaCollection<SchemaTable> Tables { get; }

        /// <summary>
        /// Gets the views.
        /// </summary>
        /// <value>
        /// The views.
        /// </value>
        public SchemaCollection<SchemaView> Views { get; }

        /// <summary>
        /// Gets the functions.
        /// </summary>
        /// <value>
        /// The functions.
        /// </value>
        public SchemaCollection<SchemaFunction> Functions { get; }

        /// <summary>
        /// Accepts the specified visitor.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        /// <exception cref="ArgumentNullException"><paramref name="visitor"/> is <see langword="null"/>.</exception>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException(nameof(visitor));

            return visitor.VisitDatabase(this);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        public override string ToString()
        {
            return $"[DATABASE {Name}]";
        }
    }
}
