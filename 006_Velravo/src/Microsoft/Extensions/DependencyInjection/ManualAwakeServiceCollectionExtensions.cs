/*
 * Registers one TService singleton, exposes it under TServiceInterface as well, and adds a hosted
 * wrapper that runs it in the background.
 */
using Velravo.AspNetCore.Services;

namespace Microsoft.Extensions.DependencyInjection
{
   public static class ManualAwakeServiceCollectionExtensions
   {
      public static IServiceCollection AddHostedManualAwakeService<TServiceInterface, TService>(this IServiceCollection serviceCollection) where TServiceInterface : class where TService : ManualAwakeService, TServiceInterface
      {
         if (serviceCollection == null)
            throw new System.ArgumentNullException(nameof(serviceCollection));
         serviceCollection.AddSingleton<TService>();
         // The interface resolves to the same concrete singleton, so callers of WakeUp reach the
         // instance the host is running.
         serviceCollection.AddSingleton((services => (TServiceInterface)services.GetService<TService>()));
         serviceCollection.AddHostedService<ManualAwakeServiceHost<TService>>();
         return serviceCollection;
      }
   }
}
