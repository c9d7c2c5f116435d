using System;

namespace Gluon
{
    /// <summary>
    /// Represents errors that occur during ORM execution.
    /// </summary>
    /// <seealso cref="System.Exception" />
    public class DataException : Exception
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public DataException()
        {
        }

        /// <summary>
        /// Initializes a new instance with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DataException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or <see langword="null" /> if no inner exception is specified.</param>
        public DataException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
