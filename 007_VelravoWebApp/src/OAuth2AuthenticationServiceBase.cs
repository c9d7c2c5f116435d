/*
 * Gives OAuth2 providers a shared shape: the public entry points check their arguments and the
 * method name, then call the abstract hooks that each subclass implements. Two helpers turn a
 * server reply into a SigninResult. One reads user claims from the userinfo endpoint for a fresh
 * access token; the other exchanges a refresh token and carries the user fields over. Server
 * errors and exceptions during those calls are logged and returned as null, so callers must treat
 * null as a failed attempt.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using IdentityModel.Client;

namespace Velravo.WebApp
{
    public abstract class OAuth2AuthenticationServiceBase
    {
        protected readonly IServiceProvider ServiceProvider;
        protected readonly IHttpClientFactory HttpClientFactory;
        protected readonly ILogger Logger;

        protected abstract Task<SigninResult> SigninWithArgsAsync(SigninArguments args);
        protected abstract Task<SigninResult> SignupWithArgsAsync(SigninArguments args);
        protected abstract Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult lastSigninResult);
        /// <summary>
        /// The name compared with SigninArguments.Method here, and used by AuthenticationService to
        /// choose a provider.
        /// </summary>
        public abstract string AuthenticationMethod {get;}

        protected OAuth2AuthenticationServiceBase(IServiceProvider serviceProvider, IHttpClientFactory httpClientFactory, ILogger logger)
        {
            ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            HttpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Performs the user signin with the supplied arguments
        /// </summary>
        public virtual Task<SigninResult> SigninAsync(SigninArguments args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            // A different method yields null with a warning rather than an exception.
            if (args.Method != AuthenticationMethod)
            {
                Logger.LogWarning("Unknown signin method: {SigninMethod}", args.Method);
                return Task.FromResult<SigninResult>(null);
            }

            return SigninWithArgsAsync(args);
        }

        /// <summary>
        /// Performs the user signup with the supplied arguments
        /// </summary>
        public Task<SigninResult> SignupAsync(SigninArguments args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            if (args.Method != AuthenticationMethod)
            {
                Logger.LogWarning("Unknown signin method: {SigninMethod}", args.Method);
                return Task.FromResult<SigninResult>(null);
            }

            return SignupWithArgsAsync(args);
        }

        /// <summary>
        /// Refresh the signin state, retrieving new tokens from the server if needed
        /// </summary>
        public virtual Task<SigninResult> RefreshAuthenitcationAsync(SigninResult lastSigninResult)
        {
            // A null result throws here, while a result that has not expired comes back unchanged
            // without any server call.
            if (lastSigninResult == null)
                throw new ArgumentNullException(nameof(lastSigninResult));

            if (lastSigninResult != null && lastSigninResult.IsExpired)
            {
                return SigninWithRefreshTokenAsync(lastSigninResult);
            }
            else
            {
                return Task.FromResult(lastSigninResult);
            }
        }

        /// <summary>
        /// Performs local user signout
        /// </summary>
        public virtual Task SignoutAsync(SigninResult lastSigninResult)
        {
            // Only the argument is checked; no server call or token revocation happens here.
            if (lastSigninResult == null)
                throw new ArgumentNullException(nameof(lastSigninResult));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Fetches the user's claims from disco.UserInfoEndpoint with the new access token, then
        /// builds a SigninResult from those claims and the tokens.
        /// </summary>
        protected async Task<SigninResult> CompleteWithAccessTokenAsync(HttpClient httpClient, OAuth2AuthenticationServiceOptions options, DiscoveryDocumentResponse disco, TokenResponse tokenResponse, string scope)
        {
            if (httpClient == null)
                throw new ArgumentNullException(nameof(httpClient));

            if (options == null)
                throw new ArgumentNullException(nameof(options));

            if (disco == null)
                throw new ArgumentNullException(nameof(disco));

            if (tokenResponse == null)
                throw new ArgumentNullException(nameof(tokenResponse));

            UserInfoResponse userInfoResponse;
            try
            {
                userInfoResponse = await httpClient.GetUserInfoAsync(new UserInfoRequest
                {
                    Address = disco.UserInfoEndpoint,
                    Token = tokenResponse.AccessToken
                });

                // An error reply and a failed request both set IsError; either way the error and
                // the raw body are logged and null is returned.
                if (userInfoResponse.IsError)
                {
                    Logger.LogWarning(userInfoResponse.Exception, "Error while calling user information endpoint: {Error}", userInfoResponse.Error);
                    Logger.LogWarning(userInfoResponse.Raw);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unexpected exception");
                return null;
            }

            // Single throws if the reply has no "sub" claim or more than one, and because this
            // runs outside the try, that exception reaches the caller. The other claims become
            // null when absent but also throw if repeated.
            var signinResult = new SigninResult
            {
                UserId = userInfoResponse.Claims.Single(x => x.Type == "sub").Value,
                Email = userInfoResponse.Claims.SingleOrDefault(x => x.Type == "email")?.Value,
                GivenName = userInfoResponse.Claims.SingleOrDefault(x => x.Type == "given_name")?.Value,
                LastName = userInfoResponse.Claims.SingleOrDefault(x => x.Type == "family_name")?.Value,
                FullName = userInfoResponse.Claims.SingleOrDefault(x => x.Type == "name")?.Value,
                Scope = options.Scope,
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                IdentityToken = tokenResponse.IdentityToken,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn)
            };

            Logger.LogDebug("User {Email}/{UserHandle} authenticated, got access token valid for {ExpiresIn}s", signinResult.Email, signinResult.UserId, tokenResponse.ExpiresIn);
            return signinResult;
        }

        /// <summary>
        /// Sends a refresh-token grant to disco.TokenEndpoint with the client credentials from
        /// options and the scope saved in the old result.
        /// </summary>
        protected async Task<SigninResult> CompleteWithRefreshTokenAsync(HttpClient httpClient, OAuth2AuthenticationServiceOptions options, DiscoveryDocumentResponse disco, SigninResult signinResult)
        {
            if (httpClient == null)
                throw new ArgumentNullException(nameof(httpClient));

            if (options == null)
                throw new ArgumentNullException(nameof(options));

            if (disco == null)
                throw new ArgumentNullException(nameof(disco));

            if (signinResult == null)
                throw new ArgumentNullException(nameof(signinResult));

            TokenResponse tokenResponse;
            try
            {
                tokenResponse = await httpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
                {
                    Address = disco.TokenEndpoint,
                    ClientId = options.ClientId,
                    ClientSecret = options.ClientSecret,
                    RefreshToken = signinResult.RefreshToken,
                    Scope = signinResult.Scope
                });

                if (tokenResponse.IsError)
                {
                    Logger.LogWarning(tokenResponse.Exception, "Error while calling authentication endpoint: {Error}", tokenResponse.Error);
                    Logger.LogWarning(tokenResponse.Raw);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Unexpected exception");
                return null;
            }

            // Builds a new object: user fields come from the old result, tokens and expiry come
            // from the reply, and Method is not copied.
            signinResult = new SigninResult
            {
                UserId = signinResult.UserId,
                Email = signinResult.Email,
                GivenName = signinResult.GivenName,
                LastName = signinResult.LastName,
                FullName = signinResult.FullName,
                Scope = signinResult.Scope,
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                IdentityToken = tokenResponse.IdentityToken,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn)
            };

            Logger.LogDebug("User {Email}/{UserHandle} authenticated, got access token valid for {ExpiresIn}s", signinResult.Email, signinResult.UserId, tokenResponse.ExpiresIn);
            return signinResult;
        }
    }

    public class OAuth2AuthenticationServiceOptions
    {
        public string Authority { get; set; }
        public string EndPoint { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }

        /// <summary>
        /// Only Authority is checked; EndPoint, ClientId, ClientSecret and Scope may all be null.
        /// </summary>
        public virtual void Validate()
        {
            if (Authority == null)
            {
                throw new NotSupportedException("Authority should not be null");
            }
        }
    }
}
