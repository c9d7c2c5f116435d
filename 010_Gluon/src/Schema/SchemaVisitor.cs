using System;
using System.Collections.ObjectModel;

namespace Gluon.Schema
{
    /// <summary>Base class for visitors of schema databases. Extends visiting logic by allowing to omit objects (columns, tables, etc.).</summary>
    /// <remarks>Visiting methods return the original instance when nothing was changed in the visited element, or a new instance
    /// with updated parts otherwise.<para>If you want to selectively change the performed operations, override methods Visit(T) where
    /// T is element, table or column and return a modified versions).</para></remarks>
    public abstract class SchemaVisitor
    {
        /// <summary>An initializes a new instance of <see cref="SchemaVisitor"/>.</summary>	
        protected SchemaVisitor()
        {
        }

        /// <summary>Visits a collection of schema elements.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="elements"/> is null.</exception>
        public ReadOnlyCollection<SchemaElement> Visit(ReadOnlyCollection<SchemaElement> elements)
        {
            // A copy is made lazily: nothing is allocated until the first element the visitor
            // replaces.
            if (elements == null)
                throw new ArgumentNullException("elements");

            SchemaElement[] items = null;

            for (int i = 0, n = elements.Count; i < n; i++)
            {
                var visited = this.Visit(elements[i]);

                // Once a copy exists, every later result is stored, whether changed or not.
                if (items != null)
                {
                    items[i] = visited;
                }
                else if (visited != elements[i])
                {
                    items = new SchemaElement[n];

                    // Earlier elements were all unchanged, so they are copied from the source.
                    for (int j = 0; j < i; j++)
                    {
                        items[j] = elements[j];
                    }

                    items[i] = visited;
                }
            }

            if (items != null)
                return new ReadOnlyCollection<SchemaElement>(items);

            // Returning the original instance lets callers detect "no change" by reference
            // equality.
            return elements;
        }

        /// <summary>Accepts a visit from a general schema element.</summary>
        /// <returns>New or original version of the <paramref name="element"/>, or null if <paramref name="element"/> is null.</returns>
        public virtual SchemaElement Visit(SchemaElement element)
        {
            // Null elements are passed through as null rather than rejected.
            if (element == null) return null;

            return element.Accept(this);
        }

        /// <summary>Visits a database, by visiting its tables, views and functions.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="database"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="database"/>.</returns>
        public virtual SchemaDatabase VisitDatabase(SchemaDatabase database)
        {
            if (database == null)
                throw new ArgumentNullException("database");

            // All three collections are visited before Update compares them by reference, so the
            // database is reused only when every visit returned its input.
            return database.Update(this.VisitTables(database.Tables), this.VisitViews(database.Views), this.VisitFunctions(database.Functions));
        }

        /// <summary>Visits one or more tables.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="tables"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="tables"/> collection.</returns>
        public virtual SchemaCollection<SchemaTable> VisitTables(SchemaCollection<SchemaTable> tables)
        {
            if (tables == null)
                throw new ArgumentNullException("tables");

            return this.VisitCollection(tables);
        }

        /// <summary>Visits one or more views.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="views"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="views"/> collection.</returns>
        public virtual SchemaCollection<SchemaView> VisitViews(SchemaCollection<SchemaView> views)
        {
            if (views == null)
                throw new ArgumentNullException("views");

            return this.VisitCollection(views);
        }

        /// <summary>Visits one or more functions.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="functions"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="functions"/> collection.</returns>
        public virtual SchemaCollection<SchemaFunction> VisitFunctions(SchemaCollection<SchemaFunction> functions)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");

            return this.VisitCollection(functions);
        }

        /// <summary>Visits a single table, by visiting its columns and constraints.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="table"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="table"/>.</returns>
        public virtual SchemaTable VisitTable(SchemaTable table)
        {
            if(table == null)
                throw new ArgumentNullException("table");

            // The table is reused only when both the columns and constraints visits return their
            // input instances.
            return table.Update(this.VisitColumns(table.Columns), this.VisitConstraints(table.Constraints));
        }

        /// <summary>Visits a view, by visiting its columns.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="view"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="view"/>.</returns>
        public virtual SchemaView VisitView(SchemaView view)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            // Reused only when the column visit returns the same collection instance.
            return view.Update(this.VisitColumns(view.Columns));
        }

        /// <summary>Visits a function. The default implementation is empty and returns same (unchanged) instance of function.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="function"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="function"/>.</returns>
        public virtual SchemaFunction VisitFunction(SchemaFunction function)
        {
            if (function == null)
                throw new ArgumentNullException("function");

            // Parameters and columns of functions are not visited by default; a subclass must do
            // it.
            return function;
        }

        /// <summary>Visits a single column.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="column"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="column"/>.</returns>
        public virtual SchemaColumn VisitColumn(SchemaColumn column)
        {
            if (column == null)
                throw new ArgumentNullException("column");

            return column;
        }

        /// <summary>Visits a reference to a single column (used in constraints).</summary>
        /// <exception cref="ArgumentNullException"><paramref name="column"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="column"/>.</returns>
        public virtual SchemaColumnRef VisitColumnRef(SchemaColumnRef column)
        {
            if (column == null)
                throw new ArgumentNullException("column");

            return column;
        }

        /// <summary>Visits a constraint.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="constraint"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="constraint"/>.</returns>
        public virtual SchemaConstraint VisitConstraint(SchemaConstraint constraint)
        {
            if (constraint == null)
                throw new ArgumentNullException("constraint");

            return constraint;
        }

        /// <summary>Visits a function parameter.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="parameter"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="parameter"/>.</returns>
        public virtual SchemaParameter VisitParameter(SchemaParameter parameter)
        {
            if (parameter == null)
                throw new ArgumentNullException("parameter");

            return parameter;
        }

        /// <summary>Visits one or more columns.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="columns"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="columns"/>.</returns>
        public virtual SchemaCollection<SchemaColumn> VisitColumns(SchemaCollection<SchemaColumn> columns)
        {
            if (columns == null)
                throw new ArgumentNullException("columns");

            return this.VisitCollection(columns);
        }

        /// <summary>Visits one or more contraints.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="constraints"/> is null.</exception>
        /// <returns>New or original version of the <paramref name="constraints"/>.</returns>
        public SchemaCollection<SchemaConstraint> VisitConstraints(SchemaCollection<SchemaConstraint> constraints)
        {
            if (constraints == null)
                throw new ArgumentNullException("constraints");

            // Unlike the other collection visits, this one is not virtual and cannot be
            // overridden.
            return this.VisitCollection(constraints);
        }

        /// <summary>
        /// Same lazy copy as the public Visit: returns the original collection unless some element
        /// is replaced, keeping Update's reference checks effective.
        /// </summary>
        private SchemaCollection<T> VisitCollection<T>(SchemaCollection<T> collection)
            where T: SchemaElement
        {
            T[] items = null;

            for (int i = 0; i < collection.Count; i++)
            {
                // The cast throws InvalidCastException if an element's Accept returns an
                // incompatible type; a null result is stored as null.
                var visited = (T)this.Visit(collection[i]);

                if (items != null)
                {
                    items[i] = visited;
                }
                else if (visited != collection[i])
                {
                    items = new T[collection.Count];

                    for (int j = 0; j < i; j++)
                    {
                        items[j] = collection[j];
                    }

                    items[i] = visited;
                }
            }

            if (items != null)
                return new SchemaCollection<T>(items);

            return collection;
        }
    }
}
