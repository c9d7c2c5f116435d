/*
 * Registers a database context with a dependency injection container. Each overload builds one
 * factory, hands it to the caller's configuration action, validates it, and then registers a
 * scoped service that asks that factory for a new context.
 */
using System;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Gluon;

namespace Microsoft.Extensions.DependencyInjection
{
	public static class GluonServiceCollectionExtensions
	{
		public static IServiceCollection AddDatabaseContext(this IServiceCollection serviceCollection, Action<DatabaseContextFactory> factoryConfigurationAction)
		{
			if (serviceCollection == null)
				throw new ArgumentNullException(nameof(serviceCollection));
			if (factoryConfigurationAction == null)
				throw new ArgumentNullException(nameof(factoryConfigurationAction));

			var factory = new DatabaseContextFactory();
			factoryConfigurationAction(factory);
			// Validation runs before registration, so any error it raises surfaces during startup
			// rather than on first resolution.
			factory.Validate();

			// The lambda captures this single factory, so every scope draws its context from the
			// same configured instance; the service provider argument goes unused.
			serviceCollection.AddScoped<DatabaseContext>(services =>
			{
				return factory.CreateDatabaseContext();
			});

			return serviceCollection;
		}

		public static IServiceCollection AddDatabaseContext<TContext>(this IServiceCollection serviceCollection, Action<DatabaseContextFactory<TContext>> factoryConfigurationAction) where TContext : DatabaseContext
		{
			if (serviceCollection == null)
				throw new ArgumentNullException(nameof(serviceCollection));
			if (factoryConfigurationAction == null)
				throw new ArgumentNullException(nameof(factoryConfigurationAction));

			var factory = new DatabaseContextFactory<TContext>();
			factoryConfigurationAction(factory);
			factory.Validate();

			// Registered only under TContext, so resolving the base DatabaseContext type does not
			// return this context.
			serviceCollection.AddScoped<TContext>(services =>
			{
				return factory.CreateDatabaseContext();
			});

			return serviceCollection;
		}
	}
}
