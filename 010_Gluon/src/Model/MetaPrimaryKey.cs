using System;
using System.Collections.Generic;

namespace Gluon.Model
{
    /// <summary>
    /// Describes the primary key of a <see cref="MetaEntity"/>.
    /// </summary>
    public class MetaPrimaryKey
    {
        /// <summary>
        /// Instantiates a new <see cref="MetaPrimaryKey"/>.
        /// </summary>
        /// <param name="properties">The properties that comprises the primary key.</param>
        /// <exception cref="ArgumentNullException"><paramref name="properties"/> is <c>null</c>.</exception>
        public MetaPrimaryKey(IReadOnlyList<MetaProperty> properties)
        {
            // An empty list is accepted; Build never passes one.
            if (properties == null)
                throw new ArgumentNullException(nameof(properties));

            // The list is stored as given, not copied, so it shares the array the caller passes
            // in.
            Properties = properties;
        }


        /// <summary>
        /// Gets the properties that comprises the primary key.
        /// </summary>
        public IReadOnlyList<MetaProperty> Properties { get; }
    }
}
