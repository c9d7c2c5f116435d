/*
 * Signs a user in with the Facebook Login SDK and exchanges the Facebook access token for tokens
 * from the app's own OAuth2 server. A sign-in request wires a callback manager into the main
 * activity's activity results, registers a FacebookCallback that holds a TaskCompletionSource, and
 * starts Facebook login. The returned task completes when one of the callback's methods runs. On
 * success, the callback discovers the server endpoints, posts a token request that carries the
 * Facebook token, and passes the response to the base class to finish. A refresh only repeats
 * discovery and hands the stored result to the base class. Cancel, error or a rejected token
 * request yield null; a discovery failure or an exception yields Unreachable.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Bliss2;
using IdentityModel.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xamarin.Facebook;
using Xamarin.Facebook.Login;
using static Android.Preferences.PreferenceActivity;

namespace Velravo.WebApp
{
    public class AndroidFacebookAuthenticationServiceOptions : OAuth2AuthenticationServiceOptions
    {
        public string FacebookOAuth2Scope { get; set; }

        /// <summary>
        /// Only the Facebook scope is checked here; a null scope throws NotSupportedException.
        /// </summary>
        public override void Validate()
        {
            if (FacebookOAuth2Scope == null)
            {
                throw new NotSupportedException("FacebookOAuth2Scope should not be null");
            }
        }
    }

    public class AndroidFacebookAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        private readonly AndroidFacebookAuthenticationServiceOptions options;

        /// <summary>
        /// Created on the first sign-in and kept, so the activity-result hook below is added only
        /// once per service instance.
        /// </summary>
        private ICallbackManager callbackManager;

        public override string AuthenticationMethod => "oauth2-facebook";

        public bool TrackingPermissionNeeded => false;

        public AndroidFacebookAuthenticationService(IServiceProvider serviceProvider,
                                                    IHttpClientFactory httpClientFactory,
                                                    IOptions<AndroidFacebookAuthenticationServiceOptions> options,
                                                    ILogger<AndroidFacebookAuthenticationService> logger)
            : base(serviceProvider, httpClientFactory, logger)
        {
            // A null options value throws ArgumentNullException for options.
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));

            

        }
                
        protected override Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            // Bridges the SDK's callback-based login into the Task that this method returns.
            var facebookSigninTask = new TaskCompletionSource<SigninResult>();

            AndroidActivityAccessor activityAccessor = ServiceProvider.GetRequiredService<AndroidActivityAccessor>();

            // Later sign-ins skip this block and reuse both the manager and the hook already added
            // to the main activity.
            if (callbackManager == null)
            {
                callbackManager = CallbackManagerFactory.Create();

                MainActivity mainActivity = activityAccessor.MainActivity;

                // The Facebook login screen reports back through the activity result, so
                // forwarding results here lets callbackManager dispatch them to the registered
                // FacebookCallback.
                mainActivity.AddOnActivityResultCallback((requestCode, resultCode, data) =>
                {
                    return callbackManager.OnActivityResult(requestCode, (int)resultCode, data);
                });
            }
            
            // The scope string is space separated and is also passed to the callback, which
            // forwards it when completing the sign-in.
            string facebook_oauth2_scope = options.FacebookOAuth2Scope;

            // Each sign-in registers a new FacebookCallback bound to this attempt's completion
            // source.
            LoginManager.Instance.RegisterCallback(callbackManager, new FacebookCallback(this, facebook_oauth2_scope, facebookSigninTask));

            // Example: a scope of "public_profile email" becomes the two permissions
            // "public_profile" and "email".
            LoginManager.Instance.LogInWithReadPermissions(activityAccessor.CurrentActivity, facebook_oauth2_scope.Split(' '));

            // The task stays pending until OnSuccess, OnCancel or OnError runs.
            return facebookSigninTask.Task;
        }

        /// <summary>
        /// The provider has no sign-up of its own: it is logged and returned as null.
        /// </summary>
        protected override Task<SigninResult> SignupWithArgsAsync(SigninArguments args)
        {
            Logger.LogWarning("Signup is not supported by signin method {SigninMethod}", args.Method);
            return Task.FromResult<SigninResult>(null);
        }

        protected override async Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult signinResult)
        {
            // Refresh does not involve Facebook; it goes straight to the app's own token server.
            HttpClient httpClient = HttpClientFactory.CreateClient();

            try
            {
                // EndPoint, when set, takes precedence over Authority for discovery.
                DiscoveryDocumentResponse disco = await httpClient.GetDiscoveryDocumentAsync(
                    options.EndPoint ?? options.Authority);

                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);

                    // The previous result is passed to Unreachable so the caller keeps it while
                    // the server cannot be reached.
                    return SigninResult.Unreachable(signinResult);
                }

                return await CompleteWithRefreshTokenAsync(httpClient, options, disco, signinResult);
            }
            catch (Exception e)
            {
                // Any exception, including one thrown while completing the refresh, is reported as
                // Unreachable with the previous result.
                Logger.LogError(e, "Unexpected exception");

                return SigninResult.Unreachable(signinResult);
            }
        }

        /// <summary>
        /// Deriving from Java.Lang.Object lets the SDK call this managed object through the Java
        /// callback interface.
        /// </summary>
        private class FacebookCallback : Java.Lang.Object, IFacebookCallback
        {
            private readonly AndroidFacebookAuthenticationService service;
            private readonly TaskCompletionSource<SigninResult> tcs;
            private readonly string scope;

            public FacebookCallback(AndroidFacebookAuthenticationService service,
                                    string scope,
                                    TaskCompletionSource<SigninResult> tcs)
            {
                this.service = service;
                this.scope = scope;
                this.tcs = tcs;

            }

            /// <summary>
            /// A cancelled login completes the sign-in with null instead of an error.
            /// </summary>
            public void OnCancel()
            {
                service.Logger.LogDebug("ACCESS - Facebook CANCEL");

                tcs.TrySetResult(null);
            }

            /// <summary>
            /// An SDK error also completes with null, so the caller cannot tell it apart from a
            /// cancellation.
            /// </summary>
            public void OnError(FacebookException error)
            {
                service.Logger.LogDebug("ACCESS - Facebook CANCEL");

                tcs.TrySetResult(null);
            }

            /// <summary>
            /// The SDK does not await this method; every exception is caught inside, and the
            /// outcome is delivered only through tcs.
            /// </summary>
            public async void OnSuccess(Java.Lang.Object obj)
            {
                SigninResult signinResult = null;
                // The SDK's result object is cast to LoginResult to read the Facebook access token
                // string.
                string facebook_access_token = ((LoginResult)obj).AccessToken.Token;
                HttpClient httpClient = service.HttpClientFactory.CreateClient();
                TokenResponse tokenResponse = null;

                try
                {
                    DiscoveryDocumentResponse disco = await httpClient.GetDiscoveryDocumentAsync(
                        service.options.EndPoint ?? service.options.Authority);

                    if (disco.IsError)
                    {
                        service.Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);

                        // Unlike the refresh path, no previous result exists here, so Unreachable
                        // is built without one.
                        signinResult = SigninResult.Unreachable();
                    }
                    else
                    {
                        // The client id and the server scope come from the options; they are
                        // separate from the Facebook permission scope.
                        tokenResponse = await httpClient.RequestTokenAsync(new VelravoIdFacebookTokenRequest()
                        {
                            Address = disco.TokenEndpoint,
                            ClientId = service.options.ClientId,
                            AccessToken = facebook_access_token,
                            Scope = service.options.Scope,
                        });

                        // A rejected token request leaves signinResult null, so the caller sees
                        // the same result as a cancellation.
                        if (tokenResponse.IsError)
                        {
                            service.Logger.LogWarning(tokenResponse.Exception, "Error while calling authentication endpoint: {Error}", tokenResponse.Error);
                            service.Logger.LogWarning(tokenResponse.Raw);
                        }
                        else
                        {
                            // The Facebook scope captured at sign-in time is handed to the base
                            // class together with the token response.
                            signinResult = await service.CompleteWithAccessTokenAsync(httpClient, service.options, disco, tokenResponse, scope);
                        }
                    }
                }
                catch (Exception e)
                {
                    service.Logger.LogError(e, "Unexpected exception");

                    signinResult = SigninResult.Unreachable();
                }

                // Every branch reaches this point, so the awaiting sign-in receives null,
                // Unreachable or the completed result.
                tcs.SetResult(signinResult);
            }
        }
    }
}
