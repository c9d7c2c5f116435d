using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// This class provides extension methods to get a fluent API for registering services.
    /// </summary>
    public static class AndroidServiceCollectionExtensions
    {
        /// <summary>
        /// Registers Google authentication services, singleton service representing <see cref="IAuthenticationService"/> and
        /// configuration accessor <see cref="IOptions{AndroidGoogleAuthenticationServiceOptions}"/>.
        /// </summary>
        /// <param name="services">This service collection.</param>
        /// <param name="section">Configuration section for <see cref="IAuthenticationService"/>.</param>
        /// <returns>This service collection.</returns>
        public static IServiceCollection UseGoogleAuthentication(this IServiceCollection services, IConfigurationSection section)
        {
            // Both arguments are checked before anything is added, so a null argument leaves the
            // collection unchanged.
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }
            // AddSingleton appends rather than replaces. Each of these methods adds one more
            // IAuthenticationService, so resolving the enumerable yields every provider in
            // registration order, and a single resolve yields the last one registered.
            services
                .AddSingleton<Velravo.WebApp.IAuthenticationService, Velravo.WebApp.AndroidGoogleAuthenticationService>()
                .Configure<Velravo.WebApp.AndroidGoogleAuthenticationServiceOptions>(section);
            // Returning the same collection lets the provider registrations be chained.
            return services;
        }

        /// <summary>
        /// Registers Facebook authentication services, singleton service representing <see cref="IAuthenticationService"/> and
        /// configuration accessor <see cref="IOptions{AndroidFacebookAuthenticationServiceOptions}"/>.
        /// </summary>
        /// <param name="services">This service collection.</param>
        /// <param name="section">Configuration section for <see cref="IAuthenticationService"/>.</param>
        /// <returns>This service collection.</returns>
        public static IServiceCollection UseFacebookAuthentication(this IServiceCollection services, IConfigurationSection section)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }
            // Registers the Facebook implementation next to any other provider already added, not
            // in place of it.
            services
                .AddSingleton<Velravo.WebApp.IAuthenticationService, Velravo.WebApp.AndroidFacebookAuthenticationService>()
                .Configure<Velravo.WebApp.AndroidFacebookAuthenticationServiceOptions>(section);
            return services;
        }

        /// <summary>
        /// Registers Finder authentication services, singleton service representing <see cref="IAuthenticationService"/> and
        /// configuration accessor <see cref="IOptions{AndroidFinderAuthenticationServiceOptions}"/>.
        /// </summary>
        /// <param name="services">This service collection.</param>
        /// <param name="section">Configuration section for <see cref="IAuthenticationService"/>.</param>
        /// <returns>This service collection.</returns>
        public static IServiceCollection UseFinderAuthentication(this IServiceCollection services, IConfigurationSection section)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }
            // Registers the Finder implementation next to the other providers.
            // FinderAuthenticationActivity later picks it out of the enumerable by its
            // authentication method.
            services
                .AddSingleton<Velravo.WebApp.IAuthenticationService, Velravo.WebApp.AndroidFinderAuthenticationService>()
                .Configure<Velravo.WebApp.AndroidFinderAuthenticationServiceOptions>(section);
            return services;
        }

        /// <summary>
        /// Registers Apple authentication services, singleton service representing <see cref="IAuthenticationService"/> and
        /// configuration accessor <see cref="IOptions{AndroidAppleAuthenticationServiceOptions}"/>.
        /// </summary>
        /// <param name="services">This service collection.</param>
        /// <param name="section">Configuration section for <see cref="IAuthenticationService"/>.</param>
        /// <returns>This service collection.</returns>
        public static IServiceCollection UseAppleAuthentication(this IServiceCollection services, IConfigurationSection section)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }
            // Registers the Apple implementation next to the other providers. Each provider gets
            // its own options type, so all of them can be bound from one shared section.
            services
                .AddSingleton<Velravo.WebApp.IAuthenticationService, Velravo.WebApp.AndroidAppleAuthenticationService>()
                .Configure<Velravo.WebApp.AndroidAppleAuthenticationServiceOptions>(section);
            return services;
        }
    }
}
