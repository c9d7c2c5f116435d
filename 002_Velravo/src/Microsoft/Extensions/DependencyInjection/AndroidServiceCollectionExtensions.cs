/*
 * Registers Android sign-in providers. Each method rejects null arguments, adds its provider as a
 * singleton IAuthenticationService, and binds that provider's options from the given section. It
 * returns the collection so calls can be chained.
 */
using System;
using Android.Gms.Auth.Api;
using Velravo.WebApp;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AndroidServiceCollectionExtensions
    {
        /// <summary>
        /// Use Google authentication.
        /// </summary>
        /// <param name="services">The service collection.</param>
        /// <param name="section">The configuration section.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection UseGoogleAuthentication(this IServiceCollection services, IConfigurationSection section)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }

            // AddSingleton appends rather than replaces. Calling both methods leaves two
            // IAuthenticationService registrations, and a single resolution gets whichever was
            // added last.
            services.AddSingleton<IAuthenticationService, AndroidGoogleAuthenticationService>();
            // The section is read when the options are first resolved, not at registration time.
            services.Configure<AndroidGoogleAuthenticationServiceOptions>(section);

            return services;
        }

        /// <summary>
        /// Use Facebook authentication.
        /// </summary>
        /// <param name="services">The service collection.</param>
        /// <param name="section">The configuration section.</param>
        /// <returns>The service collection.</returns>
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

            services.AddSingleton<IAuthenticationService, AndroidFacebookAuthenticationService>();
            // Binds from the section passed in, which may be the same section given to the Google
            // method.
            services.Configure<AndroidFacebookAuthenticationServiceOptions>(section);

            return services;
        }
    }
}
