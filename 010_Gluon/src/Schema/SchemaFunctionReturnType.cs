using System.Linq;
using Gluon.Extensions;

namespace Gluon.Schema
{
    /// <summary>
    /// The category of return value returned from a
    /// <see cref="SchemaFunction"/> when invoked.
    /// </summary>
    public enum SchemaFunctionReturnType
    {
        /// <summary>
        /// The return nothing
        /// </summary>
        Void,

        /// <summary>
        /// The function returns a single scalar value
        /// </summary>
        Scalar,

        /// <summary>
        /// The function returns a single object
        /// </summary>
        Record,

        /// <summary>
        /// The function returns a set of objects
        /// </summary>
        Table
    }
}
