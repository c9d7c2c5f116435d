/*
 * Provides the "mock" sign-in method, which signs anyone in at once with identity and token values
 * from MockAuthenticationServiceOptions and falls back to fixed defaults. Sign-out does nothing.
 * Only the refresh path contacts a server: it fetches the discovery document at options.EndPoint
 * and lets the base class exchange the stored refresh token. Any failure on that path is logged
 * and returned as null.
 */
using System;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;

namespace Velravo.WebApp
{
    public class MockAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        readonly MockAuthenticationServiceOptions options;
        readonly IHttpClientFactory httpClientFactory;
        readonly ILogger<MockAuthenticationService> logger;

        public override string AuthenticationMethod => "mock";

        public MockAuthenticationService(
            IOptions<MockAuthenticationServiceOptions> options, 
            IServiceProvider serviceProvider, 
            IHttpClientFactory httpClientFactory,
            ILogger<MockAuthenticationService> logger)
            : base(serviceProvider, httpClientFactory, logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.options = options.Value;
        }

        /// <summary>
        /// Overrides the base SigninAsync, keeping the method check but adding a default scope of
        /// "openid profile email" when none is given.
        /// </summary>
        public override Task<SigninResult> SigninAsync(SigninArguments args)
        {
            if (args.Method != AuthenticationMethod)
            {
                logger.LogWarning("Unknown signin method: {SigninMethod}", args.Method);
                return Task.FromResult<SigninResult>(null);
            }

            return SigninWithUserCredentialsAsync(args.Username, args.Password, args.Scope ?? "openid profile email");
        }

        public override Task SignoutAsync(SigninResult lastSigninResult)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike the base version, a null argument returns null instead of throwing, and a result
        /// that has not expired is returned as is.
        /// </summary>
        public override async Task<SigninResult> RefreshAuthenitcationAsync(SigninResult lastSigninResult)
        {
            if (lastSigninResult != null && lastSigninResult.IsExpired)
            {
                return await SigninWithRefreshTokenAsync(lastSigninResult);
            }

            return lastSigninResult;
        }

        /// <summary>
        /// Username and password are not checked, so any credentials produce the configured user;
        /// the result expires one hour from now.
        /// </summary>
        Task<SigninResult> SigninWithUserCredentialsAsync(string username, string password, string scopes)
        {
            // The MockAuthenticationService always returns an access token from MockAuthenticationServiceOptions
            var signinResult = new SigninResult
            {
                UserId = options?.UserId ?? "b1d28d9a-449b-4264-8100-94eaf54b4188",
                Email = options?.Email ?? "test@example.com",
                FullName = options?.Name ?? "Full Name",
                GivenName = options.GivenName ?? "GivenName",
                LastName = options.FamilyName ?? "FamilyName",
                Scope = scopes,
                AccessToken = options.AccessToken ?? "ACCESS-TOKEN",
                RefreshToken = options.RefreshToken ?? "REFRESH-TOKEN",
                IdentityToken = options.IdentityToken ?? "IDENTITY-TOKEN",
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(3600)
            };

            // The refresh path is taken only if IsExpired reports this new one-hour result as
            // expired; otherwise the result is returned at once.
            if (signinResult.IsExpired)
            {
                // Emulate a call to authentication server in order to get a refresh token
                return SigninWithRefreshTokenAsync(signinResult);
            }
            else
            {
                logger.LogDebug("User {Email}/{UserHandle} authenticated, got access token valid for {ExpiresIn}s", signinResult.Email, signinResult.UserId, 3600);
                return Task.FromResult(signinResult);
            }
        }

        protected override async Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult signinResult)
        {
            var httpClient = httpClientFactory.CreateClient();

            try
            {
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint);
                if (disco.IsError)
                {
                    logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    // A failed discovery returns null, and so does any exception thrown while
                    // discovering or refreshing.
                    return null;
                }

                return await CompleteWithRefreshTokenAsync(httpClient, options, disco, signinResult);

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unexpected exception");
                return null;
            }
        }

        protected override Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            // Passes args.Scope as given, without the default that SigninAsync applies.
            return SigninWithUserCredentialsAsync(args.Username, args.Password, args.Scope);
        }

        /// <summary>
        /// Sign-up returns an empty SigninResult with no user and no tokens.
        /// </summary>
        protected override Task<SigninResult> SignupWithArgsAsync(SigninArguments args) => Task.FromResult<SigninResult>(new SigninResult());
    }
}
