using System;

namespace Gluon
{
    /// <summary>
    /// Flags describing features of a database engine
    /// </summary>
    [Flags]
    public enum DatabaseBackendFeatures
    {
        /// <summary>
        /// No claimed features
        /// </summary>
        None = 0,
        /// <summary>
        /// The backend natively supports <c>INSERT ... RETURNING</c>.<br />
        /// When available the returned entity is populated with auto-set columns
        /// </summary>
        SupportsReturning = 1,
        /// <summary>
        /// The backend natively supports retrieval of the last inserted row ID.<br />
        /// When available the returned entity is populated with auto-set columns
        /// </summary>
        SupportsLastRowIdClause = 2,
    }
}
