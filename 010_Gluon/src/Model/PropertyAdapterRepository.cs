/*
 * Keeps one property adapter per property type and hands them out for model building. The list
 * constructor and AddPropertyAdapter both key by PropertyType, and lookups match the exact type,
 * so int and int? need separate adapters. DefaultPropertyAdaptersList holds adapter instances for
 * common scalar, array and nullable types, ready to pass to the list constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gluon.Model.Internal;

namespace Gluon.Model
{
	public class PropertyAdapterRepository : IPropertyAdapterRepository
	{
		private readonly Dictionary<Type, IPropertyAdapter> propertyAdapters;

		public PropertyAdapterRepository()
		{
			// Starts empty, so GetPropertyAdapter throws for every type until adapters are added.
			propertyAdapters = new Dictionary<Type, IPropertyAdapter>();
		}

		public PropertyAdapterRepository(IEnumerable<IPropertyAdapter> propertyAdapters)
		{
			// ToDictionary throws ArgumentException if two adapters report the same PropertyType.
			this.propertyAdapters = propertyAdapters.ToDictionary(x => x.PropertyType);
		}

		public bool TryGetPropertyAdapter(Type propertyType, out IPropertyAdapter propertyAdapter)
			=> propertyAdapters.TryGetValue(propertyType, out propertyAdapter);

		public IPropertyAdapter GetPropertyAdapter(Type propertyType)
		{
			try
			{
				// A missing type is rethrown as ModelException, with the KeyNotFoundException kept
				// as the inner exception.
				return propertyAdapters[propertyType];
			}
			catch(KeyNotFoundException ex)
			{
				throw new ModelException($"Cannot find IPropertyAdapter for type {propertyType}", ex);
			}
		}

		public void AddPropertyAdapter(IPropertyAdapter propertyAdapter)
		{
			// Add throws ArgumentException when an adapter for that type is already present,
			// rather than replacing it.
			propertyAdapters.Add(propertyAdapter.PropertyType, propertyAdapter);
		}

		public static readonly IPropertyAdapter[] DefaultPropertyAdaptersList = new IPropertyAdapter[]
		{
			new BooleanAdapter(),
			new ByteAdapter(),
			new ByteArrayAdapter(),
			new ByteArrayArrayAdapter(),
			new CharAdapter(),
			new DateTimeAdapter(),
			new DateTimeArrayAdapter(),
			new DateTimeOffsetAdapter(),
			new DateTimeOffsetArrayAdapter(),
			new DecimalAdapter(),
			new DecimalArrayAdapter(),
			new DoubleAdapter(),
			new GuidAdapter(),
			new GuidArrayAdapter(),
			new Int16Adapter(),
			new Int32Adapter(),
			new Int32ArrayAdapter(),
			new Int64Adapter(),
			new Int64ArrayAdapter(),
			new IPAddressAdapter(),
			new SingleAdapter(),
			new StringAdapter(),
			new StringArrayAdapter(),
			new TimeSpanAdapter(),
			new NullableBooleanAdapter(),
			new NullableByteAdapter(),
			new NullableCharAdapter(),
			new NullableDateTimeAdapter(),
			new NullableDateTimeOffsetAdapter(),
			new NullableDecimalAdapter(),
			new NullableDoubleAdapter(),
			new NullableGuidAdapter(),
			new NullableInt16Adapter(),
			new NullableInt32Adapter(),
			new NullableInt64Adapter(),
			new NullableSingleAdapter(),
			new NullableTimeSpanAdapter()
		};
	}
}
