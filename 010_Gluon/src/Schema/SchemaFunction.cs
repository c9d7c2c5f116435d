using System;

namespace Gluon.Schema
{
    /// <summary>Represents a single function in <see cref="SchemaDatabase"/>.</summary>
    public class SchemaFunction : SchemaObject
    {
        /// <summary>Initializes a new instance of <see cref="SchemaFunction"/> class.</summary>
        public SchemaFunction(SchemaName name, SchemaFunctionReturnType returnType, System.Collections.Generic.IEnumerable<SchemaParameter> parameters, System.Collections.Generic.IEnumerable<SchemaColumn> columns, string ownerName, bool isSystemObject)
            : base(name, ownerName)
        {
            // No check ties the return type to the columns; consistency between a scalar function
            // and an empty column list is left to the caller.
            this.ReturnType = returnType;
            this.IsSystemObject = isSystemObject;
            // Both sequences are wrapped in new collections, so the function keeps its own
            // collection instances.
            this.Columns = new SchemaCollection<SchemaColumn>(columns);
            this.Parameters = new SchemaCollection<SchemaParameter>(parameters);
        }

        /// <summary>Gets a flag indicating if this function is a system defined function (e.g. one of CLR functions).</summary>
        public bool IsSystemObject { get; }

        /// <summary>Gets a value indicating the type of this function (scalar function, table valued function or multi statement function).</summary>
        public SchemaFunctionReturnType ReturnType { get; }

        /// <summary>Gets a collection of columns returned by this function (empty if <see cref="ReturnType"/> is <see cref="SchemaFunctionReturnType.Scalar"/>).</summary>
        public SchemaCollection<SchemaColumn> Columns { get; }

        /// <summary>Gets a collection of function parameters.</summary>
        public SchemaCollection<SchemaParameter> Parameters { get; }

        /// <summary>Accepts specified schema element visitor.</summary>
        public override SchemaElement Accept(SchemaVisitor visitor)
        {
            if (visitor == null)
                throw new ArgumentNullException("visitor");

            // Dispatches to the visitor so a subclass can return a replacement function.
            return visitor.VisitFunction(this);
        }

        /// <summary>Returns short display  string which includes type and name of this function.</summary>
        /// <returns> 
        /// <para>A <see cref="T:System.String"></see> containing "FUNCTION qualifiedName".</para>
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override string ToString()
        {
            // Uses the qualified name, so functions in different namespaces print differently.
            return string.Format("[FUNCTION {0}]", QualifiedName);
        }
    }
}
