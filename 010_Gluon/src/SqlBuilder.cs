using Gluon.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Gluon
{
    /// <summary>
    /// Provides support for building SQL queries based on meta-entity descriptors.
    /// </summary>
    static class SqlBuilder
    {
        /// <summary>
        /// Prepares a command to load a single entity instance corresponding to given meta-entity.
        /// </summary>
        /// <typeparam name="T">Type of the entity.</typeparam>
        /// <param name="meta">Meta-entity for given type.</param>
        /// <param name="pc">Parent database context.</param>
        /// <param name="command">Output database command.</param>
        /// <param name="tableName">Table to generate FROM clause.</param>
        /// <param name="primaryKey">Primary key component values as a tuple.</param>
        /// <exception cref="ArgumentNullException">
        ///    <paramref name="meta"/> is <see langword="null" />.
        ///    <paramref name="pc"/> is <see langword="null" />.
        ///    <paramref name="command"/> is <see langword="null" />.
        ///    <paramref name="tableName"/> is <see langword="null" />.
        ///    <paramref name="primaryKey"/> is <see langword="null" />.
        /// </exception>
        public static void BuildLoad<T>(MetaEntity meta, DatabaseContext pc, DbCommand command, string tableName, object primaryKey)
        {
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));
            if (pc == null)
                throw new ArgumentNullException(nameof(pc));
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            if (tableName == null)
                throw new ArgumentNullException(nameof(tableName));
            if (primaryKey == null)
                throw new ArgumentNullException(nameof(primaryKey));

            // Must run before reading meta.PrimaryKey.Properties below, which would otherwise
            // throw a null reference.
            CheckPrimaryKey(meta);

            int i = 0;
            var sb = new StringBuilder("SELECT ");
            foreach (var p in meta.GetPersistentProperties())
            {
                // Column order follows GetPersistentProperties, which readers of the result rely
                // on to map values back.
                sb.Append(i++ == 0 ? null : ", ").Append(pc.Backend.QuoteColumnName(p.BackendName));
            }

            sb.Append(" FROM ").Append(pc.Backend.QuoteTableName(tableName));

            sb.Append(" WHERE ");
            // Parameters are added to the command here; the command is expected to start without
            // parameters named like the primary key ones.
            AppendPrimaryKeys(meta, pc.Backend, command, sb, meta.PrimaryKey.Properties, primaryKey);

            command.CommandText = pc.Backend.PrettyPrint(sb.ToString());
        }

        public static void BuildLoadByLastRowId<T>(MetaEntity meta, DatabaseContext pc, DbCommand command, string tableName, T instance, IEnumerable<MetaProperty> columns)
        {
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));
            if (pc == null)
                throw new ArgumentNullException(nameof(pc));
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            if (tableName == null)
                throw new ArgumentNullException(nameof(tableName));
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));

            CheckPrimaryKey(meta);

    

            MetaProperty primaryKey;
            try
            {
                // Single throws for zero or several generated key columns; both cases are reported
                // as one DataException.
                primaryKey = meta.PrimaryKey.Properties.Single(x => x.IsBackendGenerated);
            }
            catch (Exception e)
            {
                throw new DataException($"type {meta.EntityType} doesn't have a single, primitive, backend-generated primary key (needed by SupportsLastRowIdClause)", e);
            }

            var sb = new StringBuilder("SELECT ");

            // An empty columns sequence yields "SELECT  FROM", which the backend will reject.
            sb.Append(string.Join(", ", columns.Select(x => pc.Backend.QuoteColumnName(x.BackendName))));

            sb.Append(" FROM ").Append(pc.Backend.QuoteTableName(tableName));

            sb.Append(" WHERE ");

            // The backend supplies the whole WHERE condition selecting the most recently inserted
            // row by the generated key.
            sb.Append(pc.Backend.GetLastRowIdClause(tableName, primaryKey.BackendName));

            command.CommandText = pc.Backend.PrettyPrint(sb.ToString());
        }

        /// <summary>
        /// Prepares a command to insert a single entity instance corresponding to given meta-entity.
        /// </summary>
        /// <typeparam name="T">Type of the entity.</typeparam>
        /// <param name="meta">Meta-entity for given type.</param>
        /// <param name="pc">Parent database context.</param>
        /// <param name="command">Output database command.</param>
        /// <param name="tableName">Table to generate INSERT INTO clause.</param>
        /// <param name="instance">An entity instance.</param>
        /// <exception cref="ArgumentNullException">
        ///    <paramref name="meta"/> is <see langword="null" />.
        ///    <paramref name="pc"/> is <see langword="null" />.
        ///    <paramref name="command"/> is <see langword="null" />.
        ///    <paramref name="tableName"/> is <see langword="null" />.
        ///    <paramref name="instance"/> is <see langword="null" />.
        /// </exception>
        /// <exception cref="DataException">
        ///     If given type uses <see cref="Model.AutoPropertyFlags.IsBackendGenerated" /> properties,
        ///     but doesn't define a primary key.</exception>
        public static void BuildInsert<T>(MetaEntity meta, DatabaseContext pc, DbCommand command, string tableName, T instance)
        {
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));
            if (pc == null)
                throw new ArgumentNullException(nameof(pc));
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            if (tableName == null)
                throw new ArgumentNullException(nameof(tableName));
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            var properties = meta.GetPersistentProperties();
            // Checked before the loop so a type with generated columns but no key fails before any
            // parameter is added.
            bool hasBackendGenerated = properties.Any(c => c.IsBackendGenerated);
            if (meta.PrimaryKey == null && hasBackendGenerated)
                throw new DataException($"type {typeof(T)} doesn't have a primary key, but uses backend generated columns");

            var parameters = new StringBuilder();
            var sb = new StringBuilder("INSERT INTO ").Append(pc.Backend.QuoteTableName(tableName)).Append(" (");
            int i = 0;
            foreach (var p in properties)
            {
                // A generated property still at its default is left out so the database fills it
                // in; a non-default value is inserted as given.
                if (p.IsBackendGenerated && p.IsDefaultValue(instance)) // skip default values of generated properties
                    continue;

                AppendColumn(pc.Backend, sb, p.BackendName, i);
                AppendValue(pc.Backend, command, parameters, p, p.GetValue(instance), i);
                // The index counts only emitted columns, so parameter names and commas stay
                // consecutive after skipped properties.
                i++;
            }
            sb.Append(") VALUES (")
                .Append(parameters.ToString()).Append(")");

            var generatedProperties = meta.GetGeneratedProperties();
            // Without RETURNING support the generated values must be read back by another query,
            // such as BuildLoadByLastRowId.
            if ((pc.Backend.Features & DatabaseBackendFeatures.SupportsReturning) != 0 && generatedProperties.Count > 0)
            {
                sb.Append(" RETURNING ").Append(string.Join(", ", generatedProperties.Select(x => pc.Backend.QuoteColumnName(x.BackendName))));
            }

            command.CommandText = pc.Backend.PrettyPrint(sb.ToString());
        }

        /// <summary>
        /// Prepares a command to update a single entity instance corresponding to given meta-entity.
        /// </summary>
        /// <typeparam name="T">Type of the entity.</typeparam>
        /// <param name="meta">Meta-entity for given type.</param>
        /// <param name="pc">Parent database context.</param>
        /// <param name="command">Output database command.</param>
        /// <param name="tableName">Table to generate UPDATE clause.</param>
        /// <param name="instance">An entity instance.</param>
        /// <param name="properties">Properties to update. If this is a <see langword="null"/>, all persistent properties are updated.</param>
        /// <exception cref="ArgumentNullException">
        ///    <paramref name="meta"/> is <see langword="null" />.
        ///    <paramref name="pc"/> is <see langword="null" />.
        ///    <paramref name="command"/> is <see langword="null" />.
        ///    <paramref name="tableName"/> is <see langword="null" />.
        ///    <paramref name="instance"/> is <see langword="null" />.
        /// </exception>
        public static void BuildUpdate<T>(MetaEntity meta, DatabaseContext pc, DbCommand command, string tableName, T instance, IEnumerable<string> properties)
        {
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));
            if (pc == null)
                throw new ArgumentNullException(nameof(pc));
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            if (tableName == null)
                throw new ArgumentNullException(nameof(tableName));
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            CheckPrimaryKey(meta);

            // Names are matched first as property names, then as backend column names; an unknown
            // name throws. Key properties are always dropped since they go in WHERE.
            var selectedProperties = (properties == null
                ? meta.GetPersistentProperties()
                : properties.Select(x => meta.GetProperty(x) ?? meta.GetPropertyByBackendName(x) ?? throw new DataException($"type {typeof(T)} does not have property {x}"))).Where(x => !x.IsPrimaryKey).ToArray();

            // Also thrown when the only requested properties are primary key columns.
            if (selectedProperties.Length == 0)
                throw new DataException($"the set of properties to update is empty");

            object primaryKey;
            // A single-column key passes its scalar value; a composite key passes the instance so
            // AppendPrimaryKeys reads each column from it.
            if (meta.PrimaryKey.Properties.Count == 1)
                primaryKey = meta.PrimaryKey.Properties[0].GetValue(instance);
            else
                primaryKey = instance;

            var sb = new StringBuilder("UPDATE ").Append(pc.Backend.QuoteTableName(tableName)).Append(" SET ");
            int i = 0;
            foreach (var bp in selectedProperties)
            {
                // SET parameters use the "p" prefix and WHERE ones use "pk", so the same index in
                // both parts does not clash.
                AppendColumnValue(pc.Backend, command, sb, bp.BackendName, bp, bp.GetValue(instance), i);
                i++;
            }
            sb.Append(" WHERE ");
            AppendPrimaryKeys(meta, pc.Backend, command, sb, meta.PrimaryKey.Properties, primaryKey);
            command.CommandText = pc.Backend.PrettyPrint(sb.ToString());
        }

        /// <summary>
        /// Prepares a command to delete a single entity instance corresponding to given meta-entity.
        /// </summary>
        /// <typeparam name="T">Type of the entity.</typeparam>
        /// <param name="meta">Meta-entity for given type.</param>
        /// <param name="pc">Parent database context.</param>
        /// <param name="command">Output database command.</param>
        /// <param name="tableName">Table to generate DELETE FROM clause.</param>
        /// <param name="primaryKey">Primary key component values as a tuple.</param>
        /// <exception cref="ArgumentNullException">
        ///    <paramref name="meta"/> is <see langword="null" />.
        ///    <paramref name="pc"/> is <see langword="null" />.
        ///    <paramref name="command"/> is <see langword="null" />.
        ///    <paramref name="tableName"/> is <see langword="null" />.
        ///    <paramref name="primaryKey"/> is <see langword="null" />.
        /// </exception>
        public static void BuildDelete<T>(MetaEntity meta, DatabaseContext pc, DbCommand command, string tableName, object primaryKey)
        {
            if (meta == null)
                throw new ArgumentNullException(nameof(meta));
            if (pc == null)
                throw new ArgumentNullException(nameof(pc));
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            if (tableName == null)
                throw new ArgumentNullException(nameof(tableName));
            if (primaryKey == null)
                throw new ArgumentNullException(nameof(primaryKey));

            CheckPrimaryKey(meta);

            var sb = new StringBuilder("DELETE FROM ");
            sb.Append(pc.Backend.QuoteTableName(tableName));

            sb.Append(" WHERE ");
            AppendPrimaryKeys(meta, pc.Backend, command, sb, meta.PrimaryKey.Properties, primaryKey);
            command.CommandText = pc.Backend.PrettyPrint(sb.ToString());
        }

        static void CheckPrimaryKey(MetaEntity meta)
        {
            if (meta.PrimaryKey == null)
                throw new DataException($"type {meta.EntityType} doesn't have a primary key");
        }

        // primaryKey is either a scalar value or an instance of entity or an instance of related type (or its properties possibly cached)
        static void AppendPrimaryKeys(MetaEntity meta, DatabaseBackend backend, DbCommand cmd, StringBuilder sb, IReadOnlyList<MetaProperty> columns, object primaryKey)
        {
            // A null primaryKey throws here; BuildLoad and BuildDelete check for it, but a
            // single-column key value read in BuildUpdate may be null.
            var primaryKeyType = primaryKey.GetType();
            if (backend.IsPrimitiveType(primaryKeyType))
            {
                // A scalar can only stand for a one-column key, e.g. 42 for key (Id), but not for
                // (OrderId, LineNo).
                if (columns.Count > 1)
                    throw new DataException($"can't use primitive type {primaryKeyType} with multi-column primary key");

                AppendPrimaryKeyAndValue(backend, cmd, sb, columns[0].BackendName, columns[0], primaryKey, 0);
            }
            else if (meta.EntityType == primaryKeyType)
            {
                int i = 0;
                foreach (var p in columns)
                {
                    AppendPrimaryKeyAndValue(backend, cmd, sb, p.BackendName, p, p.GetValue(primaryKey), i++);
                }
            }
            else
            {
                int i = 0;
                // Any other type is matched to the key columns through related properties and
                // their values read from the given object.
                foreach (var del in MetaSupport.GetRelatedProperties(primaryKeyType, columns))
                {
                    AppendPrimaryKeyAndValue(backend, cmd, sb, del.Property.BackendName, del.Property, del.Related.GetValue(primaryKey), i++);
                }
            }
        }

        static void AppendPrimaryKeyAndValue(DatabaseBackend backend, DbCommand cmd, StringBuilder sb, string columnName, MetaProperty property, object value, int i)
        {
            // Names come from the backend with the "pk" prefix, so their form depends on the
            // backend's parameter syntax.
            string parameterName = backend.GetParameterName(i, "pk");
            // Key conditions are joined with AND, e.g. "Id" = @pk0 AND "Line" = @pk1.
            sb.Append(i == 0 ? "" : " AND ")
                .Append(backend.QuoteColumnName(columnName)).Append(" = ").Append(parameterName);
            cmd.Parameters.Add(CreateParameter(backend, cmd, parameterName, property, value));
        }

        static void AppendColumn(DatabaseBackend backend, StringBuilder sb, string columnName, int i)
        {
            sb.Append(i == 0 ? "" : ", ").Append(backend.QuoteColumnName(columnName));
        }

        static void AppendValue(DatabaseBackend backend, DbCommand cmd, StringBuilder sb, MetaProperty property, object value, int i)
        {
            // The index must match the column's position so the name and comma line up with
            // AppendColumn's list.
            string parameterName = backend.GetParameterName(i, "p");
            sb.Append(i == 0 ? "" : ", ").Append(parameterName);
            cmd.Parameters.Add(CreateParameter(backend, cmd, parameterName, property, value));
        }

        static void AppendColumnValue(DatabaseBackend backend, DbCommand cmd, StringBuilder sb, string columnName, MetaProperty property, object value, int i)
        {
            string parameterName = backend.GetParameterName(i, "p");
            sb.Append(i == 0 ? "" : ", ").Append(backend.QuoteColumnName(columnName)).Append(" = ").Append(parameterName);
            cmd.Parameters.Add(CreateParameter(backend, cmd, parameterName, property, value));
        }

        static DbParameter CreateParameter(DatabaseBackend databaseBackend, DbCommand command, string name, MetaProperty property, object value)
        {
            // The property's adapter, not the raw CLR type, decides the DbType and stored value.
            var parameter = databaseBackend.CreateParameter(command, name);

            // Set values based on stored type.
            property.Adapter.WriteToParameter(value, parameter);
            return parameter;
        }
    }
}
