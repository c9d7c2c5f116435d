using System;
using System.Data;

namespace Gluon.Model
{
    /// <summary>
    /// Defines an adapter to read/write a property type to/from DB engine
    /// </summary>
    public interface IPropertyAdapter
    {
        /// <summary>
        /// Get the managed type handled by the adapter
        /// </summary>
        Type PropertyType { get; }

        /// <summary>
        /// Set the backend abstraction object with a value from the managed type
        /// </summary>
        /// <param name="value">The property value</param>
        /// <param name="parameter">Backend abstraction object</param>
        void WriteToParameter(object value, IDataParameter parameter);
    }

    /// <summary>
    /// <see cref="IPropertyAdapter"/> specialized for a certain managed type
    /// </summary>
    /// <typeparam name="TProperty">Property type</typeparam>
    public interface IPropertyAdapter<TProperty> : IPropertyAdapter
    {
        /// <summary>
        /// Read from a record seating on a certain column an instance of <typeparamref name="TProperty"/>
        /// </summary>
        /// <param name="record">A record seating over a row</param>
        /// <param name="index">Column index to read from</param>
        TProperty ReadFromBackend(IDataReader record, int index);
    }

    /// <summary>
    /// Provider for <see cref="IPropertyAdapter"/>s
    /// </summary>
    public interface IPropertyAdapterRepository
    {
        /// <summary>
        /// Get the <see cref="IPropertyAdapter"/> associated with a managed type
        /// </summary>
        /// <param name="propertyType">Type to get the adapter for</param>
        /// <returns>An instance of <see cref="IPropertyAdapter"/></returns>
        IPropertyAdapter GetPropertyAdapter(Type propertyType);

        /// <summary>
        /// Try to get the <see cref="IPropertyAdapter"/> associated with a managed type
        /// </summary>
        /// <param name="propertyType">Type to get the adapter for</param>
        /// <param name="propertyAdapter">If the function returns <code>true</code> this parameter will contain the requested <see cref="IPropertyAdapter"/>, <code>null</code> otherwise</param>
        /// <returns>Whether the searched <see cref="IPropertyAdapter"/> has been found</returns>
        bool TryGetPropertyAdapter(Type propertyType, out IPropertyAdapter propertyAdapter);

        /// <summary>
        /// Add an adapter to this repository
        /// </summary>
        void AddPropertyAdapter(IPropertyAdapter propertyAdapter);
    }
}
