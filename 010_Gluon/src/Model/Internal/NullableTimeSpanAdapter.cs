/*
 * Reads nullable TimeSpan columns by returning null for a database NULL and otherwise handing the
 * value to TimeSpanAdapter.ReadValue. Writes a null value as DBNull.Value so the parameter carries
 * an SQL NULL.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
    /// <summary>
    /// <see cref="IPropertyAdapter"/> for types <see cref="TimeSpan?"/>.
    /// </summary>
    public sealed class NullableTimeSpanAdapter : IPropertyAdapter<TimeSpan?>
    {
        /// <inheritdoc />
        public Type PropertyType => typeof(TimeSpan?);

        /// <inheritdoc />
        public TimeSpan? ReadFromBackend(IDataReader record, int index)
        {
            if (record.IsDBNull(index))
                return null;

            return TimeSpanAdapter.ReadValue(record, index);
        }

        /// <inheritdoc />
        public void WriteToParameter(object value, IDataParameter parameter) => parameter.Value = value ?? DBNull.Value;
    }
}
