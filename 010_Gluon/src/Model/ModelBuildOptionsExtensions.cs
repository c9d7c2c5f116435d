/*
 * Resolves a property adapter through the options' repository after checking that the options, the
 * repository and the type are non-null; a type with no registered adapter surfaces as
 * ModelException.
 */
using System;

namespace Gluon.Model
{
	public static class ModelBuildOptionsExtensions
	{
		public static IPropertyAdapter GetPropertyAdapter(this ModelBuildOptions options, Type propertyType)
		{
			if (options == null) throw new ArgumentNullException(nameof(options));
			if (options.PropertyAdapterRepository == null) throw new ArgumentException($"{nameof(ModelBuildOptions)}.{nameof(ModelBuildOptions.PropertyAdapterRepository)} should not be null", nameof(options));
			if (propertyType == null) throw new ArgumentNullException(nameof(propertyType));

			return options.PropertyAdapterRepository.GetPropertyAdapter(propertyType);
		}
	}
}
