/*
 * Signs users in with the OAuth2 resource-owner password grant against a server found through its
 * discovery document. Sign-in first resolves the scope. It then discovers the token endpoint from
 * EndPoint, or from Authority when EndPoint is null, and requests a token with the client
 * credentials and the user's name and password. Refresh repeats the discovery and hands the
 * earlier result to the base class. Each discovery error, token error or exception is logged and
 * returned as null, and sign-up always returns null.
 */
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class OAuth2UserCredentialsAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        private readonly OAuth2UserCredentialsAuthenticationServiceOptions options;

        public override string AuthenticationMethod => "user-credentials";


        public OAuth2UserCredentialsAuthenticationService(IServiceProvider serviceProvider, IHttpClientFactory httpClientFactory, IOptions<OAuth2UserCredentialsAuthenticationServiceOptions> options, ILogger<OAuth2UserCredentialsAuthenticationService> logger)
            : base(serviceProvider, httpClientFactory, logger)
        {
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
        }

        protected override async Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            // The first non-null scope wins. With args.Scope null and options.Scope "api", the
            // request uses "api", and with both null it asks for "openid email profile".
            var scope = args.Scope ?? options.Scope ?? "openid email profile";

            // The factory's unnamed default client is used for both discovery and the token
            // request.
            var httpClient = HttpClientFactory.CreateClient();

            try
            {
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return null;
                }

                var tokenResponse = await httpClient.RequestPasswordTokenAsync(new PasswordTokenRequest
                {
                    Address = disco.TokenEndpoint,

                    ClientId = options.ClientId,
                    ClientSecret = options.ClientSecret,
                    UserName = args.Username,
                    Password = args.Password,

                    Scope = scope,
                });

                if (tokenResponse.IsError)
                {
                    Logger.LogWarning(tokenResponse.Exception, "Error while calling authentication endpoint: {Error}", tokenResponse.Error);
                    // The raw response body is logged as a separate warning after the error
                    // message.
                    Logger.LogWarning(tokenResponse.Raw);
                    return null;
                }

                // The resolved scope goes on to the base class, together with the discovery result
                // and the token response, to finish the sign-in.
                return await CompleteWithAccessTokenAsync(httpClient, options, disco, tokenResponse, scope);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unexpected exception");
                return null;
            }
        }

        protected override async Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult signinResult)
        {
            var httpClient = HttpClientFactory.CreateClient();

            try
            {
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return null;
                }

                // No credentials are sent here. The previous sign-in result goes to the base
                // class's refresh completion together with the newly discovered endpoints.
                return await CompleteWithRefreshTokenAsync(httpClient, options, disco, signinResult);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unexpected exception");
                return null;
            }
        }

        /// <summary>
        /// The password grant has no sign-up of its own: like every other failure, it is logged
        /// and returned as null.
        /// </summary>
        protected override Task<SigninResult> SignupWithArgsAsync(SigninArguments args)
        {
            // args.Method is used only in the log message, and no server is contacted.
            Logger.LogWarning("Signup is not supported by signin method {SigninMethod}", args.Method);
            return Task.FromResult<SigninResult>(null);
        }
    }
}
