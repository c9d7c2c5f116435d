/*
 * Runs an interactive Apple sign-in on Android and turns its callback into a signed-in session.
 * SigninWithArgsAsync builds the authorize URL with a fresh state value, stores it as the pending
 * request on the main thread and starts the authentication activity, which reads the URL through
 * GetAuthorizeUrl. The calling thread then blocks on a semaphore until NotifySignIn supplies the
 * response. A response with matching state and no error goes to HandleAppleSignIn, which exchanges
 * the identity token at the discovered token endpoint.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xamarin.Essentials;

namespace Velravo.WebApp
{
    public class AndroidAppleAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        private readonly AndroidAppleAuthenticationServiceOptions options;
        /// <summary>
        /// Written on the main thread just before the activity starts; GetAuthorizeUrl and the
        /// state check both read it.
        /// </summary>
        private AndroidAppleSignInRequest signinRequest;
        private AndroidAppleSignInResponse signinResponse;
        /// <summary>
        /// Starts at zero with a maximum of one, so Wait blocks until NotifySignIn releases it; a
        /// second Release with no Wait in between throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(0, 1);
        private readonly AndroidActivityAccessor activityAccessor;

        public override string AuthenticationMethod => "oauth2-apple";

        public AndroidAppleAuthenticationService(
            IServiceProvider serviceProvider,
            IHttpClientFactory httpClientFactory,
            IOptions<AndroidAppleAuthenticationServiceOptions> options,
            ILogger<AndroidAppleAuthenticationService> logger,
            AndroidActivityAccessor activityAccessor)
            : base(serviceProvider, httpClientFactory, logger)
        {
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
            this.activityAccessor = activityAccessor ?? throw new ArgumentNullException(nameof(activityAccessor));
        }

        /// <summary>
        /// Called by the authentication activity to get the page to show; throws until a sign-in
        /// has stored its request.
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
        /// The response is stored before the release, so the thread woken in SigninWithArgsAsync
        /// already sees it when Wait returns.
        /// </summary>
        internal void NotifySignIn(AndroidAppleSignInResponse response)
        {
            this.signinResponse = response;
            this.semaphore.Release();
        }

        protected override async Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            // Format N gives 32 hex digits without hyphens; the callback must echo this value,
            // which ties a response to this request.
            var state = Guid.NewGuid().ToString("N");
            var redirectUri = Uri.EscapeDataString(options.AppleRedirectUri);
            var scope = Uri.EscapeDataString(options.AppleScope);
            // Asks for both a code and an ID token; escaping turns the space into %20, giving
            // code%20id_token.
            var responseType = Uri.EscapeDataString("code id_token");
            // response_mode=form_post has the result posted to the redirect URI instead of
            // appended to it.
            var query =
                $"response_type={responseType}" +
                $"&response_mode=form_post" + 
                $"&client_id={options.AppleClientId}" +
                $"&scope={scope}" +
                $"&state={state}" +
                $"&redirect_uri={redirectUri}";
            var url = "https://appleid.apple.com/auth/authorize?" + query;

            var request = new AndroidAppleSignInRequest { Url = url, State = state };

            // Trigger UI on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.signinRequest = request;

                activityAccessor.MainActivity.StartActivity(typeof(ToolboxNfc.AppleAuthenticationActivity));
            });

            // Wait until user has authorized
            this.semaphore.Wait();

            var response = this.signinResponse;
            // A missing response or one whose state differs from the pending request counts as a
            // failed sign-in and yields null.
            if (response == null || response.State != this.signinRequest.State)
            {
                return null;
            }

            if (response.Error != null)
            {
                return null;
            }

            return await HandleAppleSignIn(response);
        }

        private async Task<SigninResult> HandleAppleSignIn(AndroidAppleSignInResponse response)
        {
            var httpClient = HttpClientFactory.CreateClient();

            try
            {
                // Emit access token request
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                // EndPoint, when set, is used for discovery instead of Authority; a failed
                // discovery is logged and yields null.
                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return null;
                }

                // Sends the identity token from the callback, not a code, to the token endpoint
                // found by discovery.
                var token = await httpClient.RequestTokenAsync(
                    new VelravoIdAppleTokenRequest
                    {
                        Address = disco.TokenEndpoint,
                        ClientId = options.ClientId,
                        IdentityToken = response.Token,
                        Scope = options.Scope
                    });

                // A token error is logged together with the raw response body; the response is
                // then still passed on to CompleteWithAccessTokenAsync.
                if (token.IsError)
                {
                    Logger.LogWarning(token.Exception, "Error while calling authentication endpoint: {Error}", token.Error);
                    Logger.LogWarning(token.Raw);
                }

                // The configured options.Scope is passed as the scope for the completed session.
                return await CompleteWithAccessTokenAsync(httpClient, options, disco, token, options.Scope);
            }
            catch (Exception e)
            {
                // Any exception from discovery, the token call or completion is logged and ends in
                // a null result.
                Logger.LogError(e, "Unexpected exception");
            }

            return null;
        }

        /// <summary>
        /// Discovery works as in HandleAppleSignIn; the base class then performs the refresh with
        /// the stored result.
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

        protected override Task<SigninResult> SignupWithArgsAsync(SigninArguments args)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Adds the settings used to build the authorize URL; Validate runs the base checks first, then
    /// rejects any missing one with NotSupportedException.
    /// </summary>
    public class AndroidAppleAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
        public string AppleScope { get; set; }

        public string AppleClientId { get; set; }

        public string AppleRedirectUri { get; set; }

        public override void Validate()
        {
            base.Validate();

            if (AppleScope == null)
            {
                throw new NotSupportedException("AppleScope should not be null");
            }

            if (AppleClientId == null)
            {
                throw new NotSupportedException("AppleClientId should not be null");
            }

            if (AppleRedirectUri == null)
            {
                throw new NotSupportedException("AppleRedirectUri should not be null");
            }
        }
    }

    public class AndroidAppleSignInRequest
    {
        public string Url { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// Filled from the callback: State must match the pending request, and a non-null Error ends
    /// the sign-in with null.
    /// </summary>
    public class AndroidAppleSignInResponse
    {
        public string Token { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
    }
}
