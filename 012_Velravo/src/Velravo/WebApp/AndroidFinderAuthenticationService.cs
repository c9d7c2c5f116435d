/*
 * Runs an interactive authorization-code sign-in and a sign-up page on Android against the
 * configured Authority. SigninWithArgsAsync builds an authorize URL with a fresh state and the
 * platform language, stores it as the pending request on the main thread and starts the
 * authentication activity, which fetches it through GetAuthorizeUrl. The calling thread blocks on
 * a semaphore until NotifySignIn supplies the callback response. A matching, error-free response
 * has its code exchanged for tokens in HandleFinderSignIn. SignupWithArgsAsync reuses the same
 * activity and wait with a registration URL, and refresh goes through discovery and the base
 * class.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using IdentityModel.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xamarin.Essentials;

namespace Velravo.WebApp
{
    public class AndroidFinderAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        /// <summary>
        /// Sent both in the authorize URL and in the code exchange; OAuth requires the two values
        /// to match for the token endpoint to accept the code.
        /// </summary>
        private const string RedirectUri = "finder://callback";
        private readonly AndroidFinderAuthenticationServiceOptions options;
        private AndroidFinderSignInRequest signinRequest;
        private AndroidFinderSignInResponse signinResponse;
        /// <summary>
        /// Starts at zero with a maximum of one, so Wait blocks until NotifySignIn releases it; a
        /// second Release with no Wait in between throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);
        private readonly AndroidActivityAccessor activityAccessor;

        public override string AuthenticationMethod => "oauth2-finder";

        public AndroidFinderAuthenticationService(
            IServiceProvider serviceProvider,
            IHttpClientFactory httpClientFactory,
            IOptions<AndroidFinderAuthenticationServiceOptions> options,
            ILogger<AndroidFinderAuthenticationService> logger,
            AndroidActivityAccessor activityAccessor)
            : base(serviceProvider, httpClientFactory, logger)
        {
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
            this.activityAccessor = activityAccessor ?? throw new ArgumentNullException(nameof(activityAccessor));
        }

        /// <summary>
        /// Read by the activity; returns whichever of the authorize or register URL was stored
        /// last, and throws before either exists.
        /// </summary>
        public string GetAuthorizeUrl()
        {
            if (this.signinRequest == null)
            {
                throw new InvalidOperationException("Sign in not initiated");
            }

            return this.signinRequest.Url;
        }

        /// <summary>
        /// Stores the response before releasing, so the woken thread reads it; both
        /// SigninWithArgsAsync and SignupWithArgsAsync wait on this release.
        /// </summary>
        internal void NotifySignIn(AndroidFinderSignInResponse response)
        {
            this.signinResponse = response;
            this.semaphore.Release();
        }

        protected override async Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            var state = Guid.NewGuid().ToString("N");
            var redirectUri = Uri.EscapeDataString(RedirectUri);
            // Keeps the first two characters of the platform language, so de-CH gives de; a value
            // shorter than two characters makes Substring throw ArgumentOutOfRangeException.
            var lang = ServiceProvider.GetRequiredService<IToolboxNfcPlatformService>().PlatformLanguage.Substring(0, 2);
            var query = 
                $"client_id={Uri.EscapeDataString(options.ClientId)}" +
                $"&response_type=code" +
                $"&state={state}" +
                $"&scope={Uri.EscapeDataString(options.Scope)}" +
                $"&redirect_uri={redirectUri}" +
                $"&language={lang}";
            // The path is appended directly to Authority, so any trailing slash on Authority stays
            // in the URL.
            var url = options.Authority + "/connect/authorize?" + query;

            var request = new AndroidFinderSignInRequest { Url = url, State = state };

            // Trigger UI on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Assigned on the main thread before the activity starts, so GetAuthorizeUrl finds
                // it when the activity asks.
                this.signinRequest = request;

                activityAccessor.MainActivity.StartActivity(typeof(ToolboxNfc.FinderAuthenticationActivity));
            });

            // Wait until user has authorized
            this.semaphore.Wait();

            var response = this.signinResponse;
            if (response == null)
            {
                return null;
            }

            // Abort is checked before state, so a cancelled flow returns a result flagged
            // AbortedByUser even without a matching state, which callers can tell apart from the
            // null failures.
            if (response.AbortedByUser)
            {
                return new SigninResult { AbortedByUser = true };
            }

            // A state that differs from the pending request means the callback does not belong to
            // this sign-in.
            if (response.State != this.signinRequest.State)
            {
                return null;
            }

            // A provider error also yields null, with nothing logged.
            if (response.Error != null)
            {
                return null;
            }

            return await HandleFinderSignIn(response);
        }

        private async Task<SigninResult> HandleFinderSignIn(AndroidFinderSignInResponse response)
        {
            // Stays null unless the code exchange succeeds, so discovery failures, token errors
            // and exceptions all end in null.
            SigninResult signinResult = null;
            var httpClient = HttpClientFactory.CreateClient();

            try
            {
                // Emit access token request
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return null;
                }

                // Exchanges the code from the callback, sending ClientId and the same RedirectUri
                // constant used in the authorize URL.
                var token = await httpClient.RequestAuthorizationCodeTokenAsync(
                    new AuthorizationCodeTokenRequest
                    {
                        Address = disco.TokenEndpoint,
                        ClientId = options.ClientId,
                        Code = response.Code,
                        RedirectUri = RedirectUri,
                    }
                );

                if (token.IsError)
                {
                    Logger.LogWarning(token.Exception, "Error while calling authentication endpoint: {Error}", token.Error);
                    Logger.LogWarning(token.Raw);
                }
                else
                {
                    // Completion receives the scope reported by the callback, not options.Scope.
                    signinResult = await CompleteWithAccessTokenAsync(httpClient, options, disco, token, response.Scope);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Unexpected exception");
            }

            return signinResult;
        }

        /// <summary>
        /// Discovery uses EndPoint when set, else Authority; the base class then performs the
        /// refresh with the stored result.
        /// </summary>
        protected override async Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult signinResult)
        {
            var httpClient = HttpClientFactory.CreateClient();

            try
            {
                // Emit access token request
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return null;
                }

                return await CompleteWithRefreshTokenAsync(httpClient, options, disco, signinResult);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Unexpected exception");
                return null;
            }
        }

        /// <summary>
        /// Shows the registration page through the same activity and blocks until NotifySignIn
        /// fires; the URL carries no state and the response is never read, so any callback ends it.
        /// </summary>
        protected override Task<SigninResult> SignupWithArgsAsync(SigninArguments args)
        {
            var lang = ServiceProvider.GetRequiredService<IToolboxNfcPlatformService>().PlatformLanguage.Substring(0, 2);
            var query =
                $"client_id={Uri.EscapeDataString(options.ClientId)}" +
                $"&language={lang}";
            var url = options.Authority + "/access/register?" + query;

            var request = new AndroidFinderSignInRequest { Url = url };

            // Trigger UI on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.signinRequest = request;

                activityAccessor.MainActivity.StartActivity(typeof(ToolboxNfc.FinderAuthenticationActivity));
            });

            // Wait until user has authorized
            this.semaphore.Wait();

            // All work above runs synchronously, so an empty SigninResult is wrapped with
            // Task.FromResult instead of awaited.
            return Task.FromResult(new SigninResult { });
        }
    }


    /// <summary>
    /// Requires ClientId and Scope, both used in the authorize URL, after the base checks pass; a
    /// missing one throws NotSupportedException.
    /// </summary>
    public class AndroidFinderAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
        public override void Validate()
        {
            base.Validate();

            if (this.ClientId == null)
            {
                throw new NotSupportedException("ClientId should not be null");
            }

            if (this.Scope == null)
            {
                throw new NotSupportedException("Scope should not be null");
            }
        }
    }

    public class AndroidFinderSignInRequest
    {
        public string Url { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// AbortedByUser is read before State and Error; Scope carries the granted scope handed on to
    /// completion.
    /// </summary>
    public class AndroidFinderSignInResponse
    {
        public string Code { get; set; }
        public string Scope { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
        public bool AbortedByUser { get; set; }
    }
}
