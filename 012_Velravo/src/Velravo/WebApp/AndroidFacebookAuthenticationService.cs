/*
 * Signs a user in through the Facebook login SDK, then trades the Facebook access token at the
 * app's own OAuth2 token endpoint for its own tokens. SigninWithArgsAsync hooks a single callback
 * manager into the main activity's activity results on first use, registers a FacebookCallback
 * tied to a fresh TaskCompletionSource, starts the login and returns that pending task.
 * FacebookCallback completes the task: with an AbortedByUser result on cancel, null on error, and
 * on success the result of the base class's CompleteWithAccessTokenAsync, or null when discovery
 * or the token request fails. Refresh runs discovery and then the base class's
 * CompleteWithRefreshTokenAsync, and sign-up always yields null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Webkit;
using IdentityModel.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xamarin.Facebook;
using Xamarin.Facebook.Login;

namespace Velravo.WebApp
{
    /// <summary>
    /// Android Facebook authentication service class.
    /// </summary>
    /// <remarks>
    /// Prerequisites:
    /// <list type="bullet">
    /// <item><description>Requires <see cref="AndroidActivityAccessor"/>.</description></item>
    /// </list>
    /// </remarks>
    public class AndroidFacebookAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        /// <summary>
        /// EndPoint, or Authority when EndPoint is null, is the discovery address for both sign-in
        /// and refresh.
        /// </summary>
        private readonly AndroidFacebookAuthenticationServiceOptions options;

        /// <summary>
        /// Created on the first sign-in and kept, so each service instance adds only one
        /// activity-result callback to the main activity.
        /// </summary>
        private ICallbackManager callbackManager;


        /// <summary>
        /// Gets the authentication method name.
        /// </summary>
        public override string AuthenticationMethod => "oauth2-facebook";


        public AndroidFacebookAuthenticationService(
            IServiceProvider serviceProvider,
            IHttpClientFactory httpClientFactory,
            IOptions<AndroidFacebookAuthenticationServiceOptions> options,
            ILogger<AndroidFacebookAuthenticationService> logger
            )
            : base(serviceProvider, httpClientFactory, logger)
        {
            // Throws when the options wrapper's Value is null.
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));

        }

        /// <summary>
        /// Performs a sign in with args.
        /// </summary>
        /// <param name="args">The sign in arguments.</param>
        protected override Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            // Not completed here: the SDK's FacebookCallback sets its result, so the returned task
            // stays pending until login ends.
            var tcs = new TaskCompletionSource<SigninResult>();

            // GetRequiredService throws InvalidOperationException if no AndroidActivityAccessor is
            // registered.
            var accessor = ServiceProvider.GetRequiredService<AndroidActivityAccessor>();

            if (callbackManager == null)
            {
                callbackManager = CallbackManagerFactory.Create();
                // The lambda returns whatever the callback manager returns for the forwarded
                // request code, result code and intent.
                accessor.MainActivity.AddOnActivityResultCallback(
                    (int requestCode, Result resultCode, Intent data) =>
                    {
                        return callbackManager.OnActivityResult(requestCode, (int)resultCode, data);
                    });
            }

            // Space-separated permission string split below into read permissions; for example
            // "email public_profile" becomes two permissions, and a double space would add an
            // empty entry.
            var scope = options.FacebookOAuth2Scope;

            // Registered on every sign-in so the callback holds this attempt's tcs, scope and
            // service.
            LoginManager.Instance.RegisterCallback(
                callbackManager,
                new FacebookCallback(this, scope, tcs));

            // Starts the SDK login from the current activity; the outcome returns through the
            // activity-result callback wired above.
            LoginManager.Instance.LogInWithReadPermissions(
                accessor.CurrentActivity,
                scope.Split(' '));

            return tcs.Task;
        }

        /// <summary>
        /// The provider has no sign-up of its own: it is logged and returned as null.
        /// </summary>
        protected override Task<SigninResult> SignupWithArgsAsync(SigninArguments args)
        {
            Logger.LogWarning("Signup is not supported by signin method {SigninMethod}", args.Method);
            return Task.FromResult<SigninResult>(null);
        }

        /// <summary>
        /// Performs a sign in with a refresh token.
        /// </summary>
        /// <param name="signinResult">The last sign in result.</param>
        protected async override Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult signinResult)
        {
            var httpClient = HttpClientFactory.CreateClient();
            try
            {
                // Discover endpoints from metadata
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                // A failed discovery makes the refresh yield null instead of throwing, as does any
                // exception caught below.
                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return null;
                }

                // The refresh exchange itself is left to the base class, given the discovered
                // endpoints.
                return await CompleteWithRefreshTokenAsync(httpClient, options, disco, signinResult);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, "Unexpected exception");
                return null;
            }
        }


        /// <summary>
        /// Derives from Java.Lang.Object so the SDK can hold it as a Java callback; each instance
        /// serves one sign-in attempt through its own tcs.
        /// </summary>
        private class FacebookCallback : Java.Lang.Object, IFacebookCallback
        {
            private readonly AndroidFacebookAuthenticationService service;
            private readonly TaskCompletionSource<SigninResult> tcs;
            /// <summary>
            /// Facebook permission string, handed to CompleteWithAccessTokenAsync; the token
            /// request itself sends options.Scope.
            /// </summary>
            private readonly string scope;

            public FacebookCallback(AndroidFacebookAuthenticationService service, string scope, TaskCompletionSource<SigninResult> tcs)
            {
                this.service = service;
                this.scope = scope;
                this.tcs = tcs;
            }

            public void OnCancel()
            {
                service.Logger.LogDebug("ACCESS - Facebook CANCEL");

                // TrySetResult returns false instead of throwing if the task is already completed.
                tcs.TrySetResult(
                    new SigninResult
                    {
                        AbortedByUser = true
                    });
            }

            public void OnError(FacebookException error)
            {
                service.Logger.LogDebug("ACCESS - Facebook CANCEL");

                // Null marks a failure, kept apart from the AbortedByUser result a cancel
                // produces.
                tcs.TrySetResult(null);
            }

            /// <summary>
            /// Async void matches the SDK's void callback; failures inside the try are logged and
            /// still lead to completing tcs.
            /// </summary>
            public async void OnSuccess(Java.Lang.Object obj)
            {
                SigninResult signinResult = null;

                // The SDK hands over a LoginResult as a Java object; its access token is what gets
                // exchanged below.
                var result = (LoginResult)obj;

                var token = result.AccessToken.Token;

                var httpClient = service.HttpClientFactory.CreateClient();

                TokenResponse tokenResponse = null;
                try
                {
                    // Discover endpoints from metadata
                    var disco = await httpClient.GetDiscoveryDocumentAsync(service.options.EndPoint ?? service.options.Authority);
                    if (disco.IsError)
                    {
                        service.Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    }
                    else
                    {
                        // Request token from authentication server.
                        tokenResponse = await httpClient.RequestTokenAsync(new VelravoIdFacebookTokenRequest
                        {
                            Address = disco.TokenEndpoint,

                            ClientId = service.options.ClientId,

                            AccessToken = token,
                            Scope = service.options.Scope
                        });

                        // On an error response both the error and the raw body are logged, and
                        // signinResult stays null.
                        if (tokenResponse.IsError)
                        {
                            service.Logger.LogWarning(tokenResponse.Exception, "Error while calling authentication endpoint: {Error}", tokenResponse.Error);
                            service.Logger.LogWarning(tokenResponse.Raw);
                        }
                        else
                        {
                            // The base class builds the final result from the token response, the
                            // discovery data and the Facebook permission string.
                            signinResult = await service.CompleteWithAccessTokenAsync(httpClient, service.options, disco, tokenResponse, scope);
                        }
                    }
                }
                catch (Exception exc)
                {
                    service.Logger.LogError(exc, "Unexpected exception");
                }

                // Reached after every outcome of the try block, so discovery or token failures
                // complete the task with null.
                tcs.SetResult(signinResult);
                return;
            }
        }
    }
}
