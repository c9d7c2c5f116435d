/*
 * Converts column values into TimeSpan and writes TimeSpan values to parameters unchanged.
 * ReadFromBackend turns a database NULL into the default zero duration and passes every other
 * value to ReadValue. The nullable adapter also calls ReadValue after doing its own NULL check.
 */
using System;
using System.Data;

namespace Gluon.Model.Internal
{
    /// <summary>
    /// <see cref="IPropertyAdapter"/> for types <see cref="TimeSpan"/>.
    /// </summary>
    public sealed class TimeSpanAdapter : IPropertyAdapter<TimeSpan>
    {
        /// <inheritdoc />
        public Type PropertyType => typeof(TimeSpan);

        /// <inheritdoc />
        public TimeSpan ReadFromBackend(IDataReader record, int index)
        {
            if (record.IsDBNull(index))
                return default;

            return ReadValue(record, index);
        }

        /// <inheritdoc />
        public void WriteToParameter(object value, IDataParameter parameter) => parameter.Value = value;

        internal static TimeSpan ReadValue(IDataReader record, int index)
        {
            Type fieldType = record.GetFieldType(index);
            switch (record.GetValue(index))
            {
                case TimeSpan x:
                    return x;
                // Integer values are read as tick counts of 100 nanoseconds each, so an int of
                // 10000000 gives one second.
                case byte x:
                    return new TimeSpan(x);
                case short x:
                    return new TimeSpan(x);
                case int x:
                    return new TimeSpan(x);
                case long x:
                    return new TimeSpan(x);
                // Floating and decimal values are truncated toward zero to whole ticks, so 15.9
                // becomes 15 ticks.
                case double x:
                    return new TimeSpan((long)x);
                case float x:
                    return new TimeSpan((long)x);
                case decimal x:
                    return new TimeSpan((long)x);
                // Strings are parsed with TimeSpan.Parse, so "01:30:00" gives 90 minutes and
                // malformed text throws.
                case string x:
                    return TimeSpan.Parse(x);
                default:
                    throw new InvalidCastException($"can't convert column {index} to {nameof(TimeSpan)}: {fieldType}");
            }
        }
    }
}
