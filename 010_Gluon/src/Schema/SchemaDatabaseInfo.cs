using System;

namespace Gluon.Schema
{
    /// <summary>
    /// Defines basic properties for a schema database.
    /// </summary>
    public class SchemaDatabaseInfo
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="encodingName">Name of the encoding.</param>
        /// <param name="ownerName">Name of the owner.</param>
        /// <param name="version">The version.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null"/>.</exception>
        public SchemaDatabaseInfo(string name, string encodingName, string ownerName, string version)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            Name = name;
            EncodingName = encodingName;
            OwnerName = ownerName;
            // Version is kept only here; SchemaDatabase does not copy it.
            Version = version;
        }

        /// <summary>
        /// Gets the database name.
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
        /// Gets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version { get; }
    }
}
