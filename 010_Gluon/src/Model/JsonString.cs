using System;
using System.Data;
using System.Text;

namespace Gluon.Model
{
    /// <summary>
    /// An adapter for strings that should be stored directly as json documents on the backend.
    /// </summary>
    public sealed class JsonStringAdapter : IPropertyAdapter<JsonString>
    {
        /// <inheritdoc/>
        public Type PropertyType => typeof(JsonString);

        /// <inheritdoc/>
        public JsonString ReadFromBackend(IDataReader record, int index)
        {
            // A database NULL reads as Empty, and so does an empty string, so the two cannot be
            // told apart after reading.
            if (record.IsDBNull(index))
                return JsonString.Empty;
            else
                return new JsonString(record.GetString(index));
        }

        /// <inheritdoc/>
        public void WriteToParameter(object value, IDataParameter parameter)
        {
            parameter.DbType = DbType.String;
            // An empty value has null Text, so it is written as DBNull; empty JSON strings are
            // stored as NULL.
            parameter.Value = (object)((JsonString)value).Text ?? DBNull.Value;
        }
    }


    /// <summary>
    /// A wrapper around string that should be stored as a json document on the backend.
    /// </summary>
    public struct JsonString
    {
        /// <summary>
        /// An empty json string. Returns <c>true</c> for <see cref="IsEmpty"/>.
        /// </summary>
        public static readonly JsonString Empty = new JsonString(null);

        private readonly string s;


        /// <summary>
        /// Instantiates a new <see cref="JsonString"/>.
        /// </summary>
        /// <param name="s">The json document contents.</param>
        public JsonString(string s)
        {
            // An empty string becomes null, so Empty, default(JsonString), new JsonString("") and
            // new JsonString(null) are all the same.
            this.s = s == "" ? null : s;
        }

        /// <summary>
        /// Gets whether <see cref="Text"/> is <c>null</c> or empty.
        /// </summary>
        public bool IsEmpty => s == null;

        /// <summary>
        /// Gets the wrapped string.
        /// </summary>
        public string Text => s;


        /// <summary>
        /// Converts a string to <see cref="JsonString"/>.
        /// </summary>
        public static implicit operator JsonString(string s) => new JsonString(s);

        /// <summary>
        /// Converts a <see cref="JsonString"/> to string.
        /// </summary>
        public static explicit operator string(JsonString s) => s.Text;

        /// <summary>
        /// Gets the text contents of the wrapped string.
        /// </summary>
        public override string ToString() => s;
    }
}
