using System;

namespace Gluon.Schema
{
    /// <summary>Represents a fully qualified schema name (for example namespace.objectname). Name objects
    /// are case-sensitive.</summary>
    public struct SchemaName : IEquatable<SchemaName>, IEquatable<string>
    {
        /// <summary>Creates an instance of <see cref="SchemaName"/> class by parsing given string. Given name should be separated using
        /// period (.). If string does not contain a period it is treated as a unqualified name.</summary>
        public static SchemaName Parse(string name, string optionalNamespace = default(string))
        {
            // Any period means the string is already qualified, and optionalNamespace is ignored.
            if (name.IndexOf('.') >= 0)
                return new SchemaName(name);

            return new SchemaName(name, optionalNamespace);
        }

        /// <summary>Initializes a new instance of <see cref="SchemaName"/> structure.</summary>
        /// <remarks>Schema name should be a string in a form "namespace.name" (case-sensitive). If string does not contain a period it
        /// is treated as a unqualified (no namespace) name.
        /// At least the unqualified name is required.</remarks>
        /// <exception cref="ArgumentNullException"><paramref name="qualifiedName"/> is null.</exception>
        public SchemaName(string qualifiedName)
            : this()
        {
            if (qualifiedName == null)
                throw new ArgumentNullException("qualifiedName");

            int period = qualifiedName.IndexOf('.');

            // period >= 0 - qualified name with namespace prefix
            // name        - unqualified name

            if (period >= 0)
            {
                // Only the first period splits; for "a.b.c" Name is "b.c" and QualifiedName stays
                // "a.b.c".
                this.Name = qualifiedName.Substring(period + 1);
                this.QualifiedName = qualifiedName;
            }
            else
            {
                // Without a namespace, both properties hold the same string.
                this.Name = this.QualifiedName = qualifiedName;
            }
        }

        /// <summary>Initializes a new instance of <see cref="SchemaName"/> structure.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        public SchemaName(string name, string @namespace)
            : this()
        {
            if (name == null)
                throw new ArgumentNullException("name");

            this.Name = name;
            // A null namespace leaves the name unqualified; an empty namespace gives a leading
            // period, e.g. ".T".
            this.QualifiedName = @namespace != null ? @namespace + "." + name : name;
        }

        /// <summary>Gets a unqualified name (without namespace identifier).</summary>
        public string Name { get; }

        /// <summary>Gets a fully qualified schema name (with namespace identifier).</summary>
        public string QualifiedName { get; }

        /// <summary>Gets namespace of this name.</summary>
        public string Namespace
        {
            get
            {
                // For an unqualified name this returns null, e.g. "T" yields null.
                return this.QualifiedName.IndexOf('.') >= 0 ? this.QualifiedName.Split('.')[0] : null;
            }
        }

        /// <summary>Gets a flag indicating if that name is empty (neither <see cref="Name"/> or <see cref="QualifiedName"/> are set).</summary>
        public bool IsEmpty
        {
            // Only a default-constructed struct has both properties null; every constructor sets
            // them.
            get { return this.Name == default(string) && this.QualifiedName == default(string); }
        }

        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString()
        {
            return this.QualifiedName;
        }

        /// <summary>Implicit conversion from string.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="qualifiedName"/> is null.</exception>
        public static implicit operator SchemaName(string qualifiedName)
        {
            if (qualifiedName == null)
                throw new ArgumentNullException("qualifiedName");

            return new SchemaName(qualifiedName);
        }

        /// <summary>Returns a value indicating whether this instance is equal to a specified object.</summary>
        public static bool operator ==(SchemaName a, SchemaName b)
        {
            return a.Equals(b);
        }

        /// <summary>Returns a value indicating whether this instance is not equal to a specified object.</summary>
        public static bool operator !=(SchemaName a, SchemaName b)
        {
            return !a.Equals(b);
        }

        /// <summary>Returns a value indicating whether this instance is equal to a specified object.</summary>
        public override bool Equals(object obj)
        {
            // Any object is compared through its ToString text, so a string "dbo.T" equals the
            // SchemaName "dbo.T".
            return obj != null && this.Equals(obj.ToString());
        }

        /// <summary>Returns the hash code for this object.</summary>
        public override int GetHashCode()
        {
            // Throws on a default instance because QualifiedName is null there.
            return this.QualifiedName.GetHashCode();
        }

        /// <summary>Returns a value indicating whether this instance is equal to a specified <see cref="SchemaName"/> object.</summary>
        public bool Equals(SchemaName other)
        {
            // Ordinal, case-sensitive comparison of qualified names only; two default instances
            // are equal.
            return other.QualifiedName == this.QualifiedName;
        }

        /// <summary>Returns a value indicating whether this instance is equal to a specified string object.</summary>
        public bool Equals(string other)
        {
            return other != null && other == this.QualifiedName;
        }
    }
}
