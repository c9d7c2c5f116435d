/*
 * Routes sign-in, sign-up, token refresh and sign-out to the registered IAuthenticationService
 * whose method name matches the request. It keeps the current SigninResult both in a field and in
 * ISecretsStore under "AuthenticationService.SigninResult". Reads go through
 * LoadSigninResultAsync, which serves the field until it is null or expired. Writes go through
 * SaveSigninResultAsync, which updates the store and the field together. A successful sign-in also
 * ties a per-identity client GUID, stored under "AuthenticationService.ClientData", to the user
 * id, and each store access resolves ISecretsStore from a fresh DI scope disposed when the method
 * returns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Velravo.WebApp
{
    public class AuthenticationService
    {
        readonly IServiceProvider serviceProvider;
        readonly ILogger<AuthenticationService> logger;
        /// <summary>
        /// In-memory copy of the last saved or loaded signin; SaveSigninResultAsync sets it, and
        /// LoadSigninResultAsync reloads it from the store when it is null or expired.
        /// </summary>
        SigninResult cachedSigninResult;

        public AuthenticationService(IServiceProvider serviceProvider, ILogger<AuthenticationService> logger)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<SigninResult> SigninAsync(SigninArguments args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            // An unknown method returns null before anything is saved, so the stored signin is
            // left as it was.
            var authenticator = GetAuthenticator(args.Method);
            if (authenticator == null)
            {
                return null;
            }

            var token = await authenticator.SigninAsync(args);
            if (token != null)
            {
                // A user-aborted result gets no Method and no client id, but it is still passed to
                // the save below.
                if (!token.AbortedByUser)
                {
                    token.Method = args.Method;

                    // Genera el client-id asociado al user-id al registrarse
                    await GenerateClientIdAsync(token.UserId);
                }
            }

            // This runs for null results too, so a failed sign-in clears the stored signin.
            await SaveSigninResultAsync(token);

            return token;
        }

        /// <summary>
        /// Unlike SigninAsync, the result is neither saved nor given a client id; the caller gets
        /// the provider's result as is.
        /// </summary>
        public async Task<SigninResult> SignupAsync(SigninArguments args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            var authenticator = GetAuthenticator(args.Method);
            if (authenticator == null)
            {
                return null;
            }

            return await authenticator.SignupAsync(args);
        }

        public async Task<SigninResult> RefreshAuthenitcationAsync()
        {
            var signin = await LoadSigninResultAsync();
            // The method is captured before refreshing because the result built by
            // CompleteWithRefreshTokenAsync does not carry Method; it is copied back below so
            // later lookups still find the same provider.
            string method = null;
            logger.LogDebug("Refreshing access token: cached signin is {Result}", 
                signin != null ? (signin.IsExpired ? "expired" : "valid") : "(null)");

            if (signin != null)
            {
                method = signin.Method;
                var email = signin.Email;
                var userId = signin.UserId;
                
                // A signin that has not expired is kept without calling the provider; if no
                // provider matches the stored method, the expired signin is kept and saved again.
                if (signin.IsExpired)
                {
                    var authenticator = GetAuthenticator(method);
                    if (authenticator != null)
                    {
                        signin = await authenticator.RefreshAuthenitcationAsync(signin);
                    }
                }

                if (signin.IsValid())
                {
                    logger.LogDebug("User {Email}/{UserId} authentication refreshed", email, userId);
                }
                else
                {
                    logger.LogDebug("User {Email}/{UserId} authentication refresh failed", email, userId);
                }
            }

            if (signin != null)
            {
                signin.Method = method;
            }
            // With no cached signin this writes null, which clears the store.
            await SaveSigninResultAsync(signin);
            return signin;
        }

        public async Task SignoutAsync()
        {
            var cachedToken = await LoadSigninResultAsync();
            if (cachedToken != null)
            {
                var authenticator = GetAuthenticator(cachedToken.Method);
                if (authenticator != null)
                {
                    await authenticator.SignoutAsync(cachedToken);
                }
                
                logger.LogDebug("Logging out user {Username}/{UserHandle}", cachedToken.Email, cachedToken.UserId);
            }
            else
            {
                logger.LogDebug("User not logged in, clearing signin cache anyway");
            }

            // The store is cleared whether or not a provider was found and whether or not anyone
            // was signed in.
            await SaveSigninResultAsync(null);
        }

        /// <summary>
        /// Whether the provider of the sign-in method needs the platform's tracking
        /// authorization; an unknown method needs none.
        /// </summary>
        public bool TrackingAuthorizationNeeded(string method)
        {
            return GetAuthenticator(method)?.TrackingPermissionNeeded == true;
        }

        public async Task<string> GetUserIdAsync()
        {
            var signin = await LoadSigninResultAsync();
            return signin?.UserId;
        }

        public class ClientData
        {
            public string Identity { get; set; }
            public Guid ClientId { get; set; } 
        }
        
        /// <summary>
        /// Only one ClientData is kept at a time. The same identity gets back its stored GUID,
        /// while a different identity or an empty store gets a new GUID that replaces the entry.
        /// For example, signing in as user A twice returns A's GUID both times; signing in as B
        /// afterwards stores a new GUID, and A's is gone.
        /// </summary>
        public async Task<Guid> GenerateClientIdAsync(string identity)
        {
            ClientData clientData = null;

            using var scope = serviceProvider.CreateScope();
            var store = scope.ServiceProvider.GetRequiredService<ISecretsStore>();

            var json = await store.GetSecret("AuthenticationService.ClientData");
            if (json != null)
            {
                clientData = JsonConvert.DeserializeObject<ClientData>(json);
            }

            if (clientData == null || clientData.Identity != identity)
            {
                clientData = new ClientData
                {
                    Identity = identity,
                    ClientId = Guid.NewGuid()
                };

                await store.PutSecret("AuthenticationService.ClientData", JsonConvert.SerializeObject(clientData));

                logger.LogInformation("Generated new client id for identity {Identity}: {ClientId}", identity, clientData.ClientId);
            }

            return clientData.ClientId;
        }

        /// <summary>
        /// Returns the stored GUID whichever identity it belongs to; only when nothing is stored
        /// does it generate one, for the current user id or for an empty identity when no one is
        /// signed in.
        /// </summary>
        public async Task<Guid> GetClientIdAsync()
        {
            using var scope = serviceProvider.CreateScope();
            var store = scope.ServiceProvider.GetRequiredService<ISecretsStore>();

            var json = await store.GetSecret("AuthenticationService.ClientData");
            if (json != null)
            {
                return JsonConvert.DeserializeObject<ClientData>(json).ClientId;
            }

            var s = await LoadSigninResultAsync();
            return await GenerateClientIdAsync(s?.UserId ?? "");
        }

        IAuthenticationService GetAuthenticator(string method)
        {
            // SingleOrDefault throws if two registered providers share a method name; when none
            // matches, the result is null and a warning is logged.
            var authenticator = serviceProvider.GetServices<IAuthenticationService>().Where(x => x.AuthenticationMethod == method).SingleOrDefault();
            if (authenticator == null)
            {
                logger.LogWarning("Unknown authentication method: "+method);
            }

            return authenticator;
        }

        async Task<SigninResult> LoadSigninResultAsync()
        {
            // When the store has no entry, the field is returned unchanged, which may be null or
            // the expired value.
            if (cachedSigninResult == null || cachedSigninResult.IsExpired)
            {
                using var scope = serviceProvider.CreateScope();
                var store = scope.ServiceProvider.GetRequiredService<ISecretsStore>();

                var json = await store.GetSecret("AuthenticationService.SigninResult");
                if (json != null)
                {
                    cachedSigninResult = JsonConvert.DeserializeObject<SigninResult>(json);
                }
            }

            return cachedSigninResult;
        }

        async Task SaveSigninResultAsync(SigninResult tokenResponse)
        {
            // Only a result that is both expired and user-aborted is dropped; an expired result
            // that was not aborted is still stored.
            if (tokenResponse != null && tokenResponse.IsExpired && tokenResponse.AbortedByUser)
            {
                // No need to store an expired authentication
                tokenResponse = null;
            }
            using var scope = serviceProvider.CreateScope();
            var store = scope.ServiceProvider.GetRequiredService<ISecretsStore>();

            await store.PutSecret("AuthenticationService.SigninResult", 
                tokenResponse != null ? JsonConvert.SerializeObject(tokenResponse) : null);
            cachedSigninResult = tokenResponse;
        }
    }
}
