/*
 * Registers the sync client with dependency injection: a transient support object and delegate, a
 * singleton client generic over the delegate type, and a scoped database accessor whose disposal
 * at scope end disposes its context.
 */
using System;
using Velravo.Sync.Client;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// 同步客户端注入扩展
    /// </summary>
    public static class VelravoSyncClientServiceCollectionExtensions
    {
        /// <summary>
        /// 添加同步客户端服务
        /// </summary>
        /// <typeparam name="TDelegate">同步代理类型</typeparam>
        /// <param name="serviceCollection">服务集合</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddSyncClient<TDelegate>(this IServiceCollection serviceCollection)
            where TDelegate : class, ISyncClientDelegate
        {
            if (serviceCollection == null)
            {
                throw new ArgumentNullException(nameof(serviceCollection));
            }
            serviceCollection.AddTransient<SyncClientSupport>();
            serviceCollection.AddTransient<TDelegate>();
            serviceCollection.AddSingleton<ISyncClient, SyncClient<TDelegate>>();
            // The accessor's constructor needs a DatabaseContext, which is not registered here, so
            // it must be registered elsewhere for this to resolve.
            serviceCollection.AddScoped<DatabaseContextAccessor>();
            return serviceCollection;
        }
    }
}
