using System;
using System.Linq;

namespace Gluon.Schema
{
    /// <summary>Extension methods for schema types.</summary>
    public static class SchemaExtensions
    {
        /// <summary>Returns the database with updated collections of tables, views and functions. If collections haven't changed, returns this database.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="database"/> is null.</exception>
        public static SchemaDatabase Update(this SchemaDatabase database, System.Collections.Generic.IEnumerable<SchemaTable> tables = null, System.Collections.Generic.IEnumerable<SchemaView> views = null, System.Collections.Generic.IEnumerable<SchemaFunction> functions = null)
        {
            if (database == null)
                throw new ArgumentNullException("database");

            // Reference equality, not content equality: a visitor that returns the same collection
            // instances keeps the original database object, which is how unchanged trees avoid
            // reallocation.
            if (database.Tables == tables && database.Views == views && database.Functions == functions)
                return database;

            // Any null argument keeps the current collection, so passing only changed collections
            // is enough.
            return database.Clone(tables, views, functions);
        }

        /// <summary>Returns the table with updated collections of columns and constraints. If collections haven't changed, returns this table.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="table"/> is null.</exception>
        public static SchemaTable Update(this SchemaTable table, SchemaCollection<SchemaColumn> columns = null, SchemaCollection<SchemaConstraint> constraints = null)
        {
            if (table == null)
                throw new ArgumentNullException("table");

            // Only reference equality is tested; a new collection with identical content still
            // produces a new table.
            if (table.Columns == columns && table.Constraints == constraints)
                return table;

            return table.Clone(columns, constraints);
        }

        /// <summary>Returns the view with updated collection of columns. If collection haven't changed, returns this view.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="view"/> is null.</exception>
        public static SchemaView Update(this SchemaView view, SchemaCollection<SchemaColumn> columns = null)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            // Passing null differs from the current collection, so it reaches Clone, where null
            // falls back to the existing columns; the result is a copy with the same content.
            if (view.Columns == columns)
                return view;

            return view.Clone(columns);
        }

        /// <summary>Returns the function with updated collections of columns and parameters. If collections haven't changed, returns this function.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="function"/> is null.</exception>
        public static SchemaFunction Update(this SchemaFunction function, SchemaCollection<SchemaColumn> columns = null, SchemaCollection<SchemaParameter> parameters = null)
        {
            if (function == null)
                throw new ArgumentNullException("function");

            // Omitting either argument forces a copy even when the other one is unchanged, because
            // null never equals the stored collection.
            if (function.Columns == columns && function.Parameters == parameters)
                return function;

            return function.Clone(columns, parameters);
        }

        /// <summary>Creates a copy of the database with specified tables, views and functions.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="database"/> is null.</exception>
        public static SchemaDatabase Clone(this SchemaDatabase database, System.Collections.Generic.IEnumerable<SchemaTable> tables = null, System.Collections.Generic.IEnumerable<SchemaView> views = null, System.Collections.Generic.IEnumerable<SchemaFunction> functions = null)
        {
            if (database == null)
                throw new ArgumentNullException("database");

            // Name, encoding and owner are always carried over; only the three collections can be
            // replaced.
            return new SchemaDatabase(database.Name, database.EncodingName, database.OwnerName, tables ?? database.Tables, views ?? database.Views, functions ?? database.Functions);
        }

        /// <summary>Creates a copy of the table with specified columns and constraints.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="table"/> is null.</exception>
        public static SchemaTable Clone(this SchemaTable table, System.Collections.Generic.IEnumerable<SchemaColumn> columns = null, System.Collections.Generic.IEnumerable<SchemaConstraint> constraints = null)
        {
            if (table == null)
                throw new ArgumentNullException("table");

            // The constructor wraps the given sequences in new collections, so the copy never
            // shares the collection instance passed in by reference identity with the source
            // table.
            return new SchemaTable(table.Name, columns ?? table.Columns, constraints ?? table.Constraints, table.OwnerName, table.IsSystemObject);
        }

        /// <summary>Creates a copy of the view with specified columns.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="view"/> is null.</exception>
        public static SchemaView Clone(this SchemaView view, System.Collections.Generic.IEnumerable<SchemaColumn> columns = null)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            return new SchemaView(view.Name, columns ?? view.Columns, view.OwnerName, view.IsSystemObject);
        }

        /// <summary>Creates a copy of the function with specified columns and parameters.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="function"/> is null.</exception>
        public static SchemaFunction Clone(this SchemaFunction function, System.Collections.Generic.IEnumerable<SchemaColumn> columns = null, System.Collections.Generic.IEnumerable<SchemaParameter> parameters = null)
        {
            if (function == null)
                throw new ArgumentNullException("function");

            // The constructor takes parameters before columns, the reverse of this method's
            // argument order.
            return new SchemaFunction(function.Name, function.ReturnType, parameters ?? function.Parameters, columns ?? function.Columns, function.OwnerName, function.IsSystemObject);
        }

        /// <summary>Returns the schema table identified by its qualified name (which includes namespace name), or null if there
        /// is no such table in this database.</summary>
        /// <exception cref="ArgumentException"><paramref name="qualifiedName"/> is empty.</exception>
        public static SchemaTable GetTable(this SchemaDatabase database, SchemaName qualifiedName)
        {
            // An empty name is rejected because a default SchemaName could otherwise match nothing
            // or compare against null qualified names.
            if (qualifiedName.IsEmpty)
                throw new ArgumentException("Cannot be empty", "qualifiedName");

            // Comparison uses the full qualified name, case-sensitive; SingleOrDefault throws if
            // two tables share a name.
            return database.Tables.Where(x => x.Name == qualifiedName).SingleOrDefault();
        }

        /// <summary>Returns the scalar or table/multi-statement function identified by its qualified name (which includes namespace name), or null if there
        /// is no such function in this database.</summary>
        /// <exception cref="ArgumentException"><paramref name="qualifiedName"/> is empty.</exception>
        public static SchemaFunction GetFunction(this SchemaDatabase database, SchemaName qualifiedName)
        {
            if (qualifiedName.IsEmpty)
                throw new ArgumentException("Cannot be empty", "qualifiedName");

            // Duplicate qualified names make SingleOrDefault throw instead of picking one.
            return database.Functions.Where(x => x.Name == qualifiedName).SingleOrDefault();
        }

        /// <summary>Returns the column descriptor of the specified name or null there isn't such column in this function.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        public static SchemaColumn GetColumn(this SchemaFunction function, string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // Exact, case-sensitive match on the column name; duplicates throw.
            return function.Columns.SingleOrDefault(x => x.Name == name);
        }

        /// <summary>Returns the column descriptor of the specified name or null there isn't such column in this table.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        public static SchemaColumn GetColumn(this SchemaTable table, string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            return table.Columns.SingleOrDefault(x => x.Name == name);
        }

        /// <summary>Returns the constraint descriptor of the specified category and name or null there isn't such constraint in this table.</summary>
        /// <remarks>When <paramref name="category"/> is set to <see cref="SchemaConstraintCategory.Any"/>,
        /// this method ignores constraint category while searching.</remarks>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        public static SchemaConstraint GetConstraint(this SchemaTable table, SchemaConstraintCategory category, string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // SchemaConstraintCategory.Any acts as a wildcard; two constraints with the same name
            // in different categories then make SingleOrDefault throw.
            return table.Constraints.SingleOrDefault(x => x.Name == name && (category == SchemaConstraintCategory.Any || x.Category == category));
        }

        /// <summary>Returns the column descriptor of the specified name or null there isn't such column in this view.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        public static SchemaColumn GetColumn(this SchemaView view, string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            return view.Columns.SingleOrDefault(x => x.Name == name);
        }
    }
}
