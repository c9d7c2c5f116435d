/*
 * Signs a user in on Android with Google, then trades the Google ID token for tokens from the
 * app's own OAuth2 server. SigninWithArgsAsync builds a GoogleApiClient on first use, signs out of
 * Google, and starts the Google picker activity. The activity-result callback runs
 * HandleGoogleSignin, which reads the discovery document, posts the ID token to the token endpoint
 * and completes a TaskCompletionSource that the sign-in call is awaiting. Refresh uses the same
 * discovery lookup. Sign-in and sign-out share the googleApiClient field, which whichever of them
 * runs first creates.
 */
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using IdentityModel.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    public class AndroidGoogleAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        private readonly AndroidGoogleAuthenticationServiceOptions options;

        /// <summary>
        /// Created lazily by the first sign-in or sign-out and kept for the life of this service,
        /// so later calls reuse it.
        /// </summary>
        private GoogleApiClient googleApiClient;

        public override string AuthenticationMethod => "oauth2-google";

        public bool TrackingPermissionNeeded => false;

        public AndroidGoogleAuthenticationService(IServiceProvider serviceProvider, IHttpClientFactory httpClientFactory, IOptions<AndroidGoogleAuthenticationServiceOptions> options, ILogger<AndroidGoogleAuthenticationService> logger)
            : base(serviceProvider, httpClientFactory, logger)
        {
            this.options = options.Value ?? throw new ArgumentNullException(nameof(options));
        }

        protected override async Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            // Bridges the activity-result callback to this async method: the callback completes
            // it, and the final await below returns its value.
            var tcs = new TaskCompletionSource<SigninResult>();
            var androidActivityAccessor = ServiceProvider.GetRequiredService<AndroidActivityAccessor>();

            if (googleApiClient == null)
            {
                // Asks Google for email, profile and an ID token issued for GoogleOAuth2ClientId;
                // that ID token is what the later token request sends.
                var gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn)
                    .RequestEmail()
                    .RequestProfile()
                    .RequestIdToken(options.GoogleOAuth2ClientId)
                    .Build();

                googleApiClient = new GoogleApiClient.Builder(androidActivityAccessor.CurrentActivity)
                    .AddApi(Auth.GOOGLE_SIGN_IN_API, gso)
                    .Build();
            }

            // Signing out of Google first makes the picker show again instead of reusing the last
            // account. The sign-in intent is started only after the sign-out finishes.
            await GoogleSignOutAsync(googleApiClient);

            var signInIntent = Auth.GoogleSignInApi.GetSignInIntent(googleApiClient);

            // The callback's task is discarded rather than awaited; HandleGoogleSignin ends by
            // setting tcs, which is what releases the await below.
            androidActivityAccessor.MainActivity.StartActivityForResult(signInIntent, (data, resultCode) =>
            {
                // The scope in the arguments is used when set, otherwise options.Scope.
                _ = HandleGoogleSignin(data, resultCode, args.Scope ?? options.Scope, tcs);
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Outcomes: Google failure or cancel gives a null result; a discovery failure or an
        /// exception gives Unreachable; a token endpoint error gives null after the raw response is
        /// logged; success gives whatever CompleteWithAccessTokenAsync returns.
        /// </summary>
        private async Task HandleGoogleSignin(Android.Content.Intent data, Android.App.Result resultCode, string scope, TaskCompletionSource<SigninResult> tcs)
        {
            SigninResult signinResult = null;
            var signin = Auth.GoogleSignInApi.GetSignInResultFromIntent(data);

            if (signin is { IsSuccess: true })
            {
                HttpClient httpClient = HttpClientFactory.CreateClient();
                TokenResponse tokenResponse = null;

                try
                {
                    // EndPoint, when set, takes precedence over Authority as the address the
                    // discovery document is fetched from.
                    var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                    if (disco.IsError)
                    {
                        Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                        signinResult = SigninResult.Unreachable();
                    }
                    else
                    {
                        // Sends the Google ID token, this app's client id and the chosen scope to
                        // the token endpoint found by discovery.
                        tokenResponse = await httpClient.RequestTokenAsync(new VelravoIdGoogleTokenRequest()
                        {
                            Address = disco.TokenEndpoint,
                            ClientId = options.ClientId,
                            IdentityToken = signin.SignInAccount.IdToken,
                            Scope = scope
                        });

                        if (tokenResponse.IsError)
                        {
                            Logger.LogWarning(tokenResponse.Exception, "Error while calling authentication endpoint: {Error}", tokenResponse.Error);
                            Logger.LogWarning(tokenResponse.Raw);
                        }
                        else
                        {
                            signinResult = await CompleteWithAccessTokenAsync(httpClient, options, disco, tokenResponse, scope);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogError(exc, "Unexpected exception");
                    signinResult = SigninResult.Unreachable();
                }
            }

            // Completes the awaiting SigninWithArgsAsync call; a null result here means no sign-in
            // took place.
            tcs.SetResult(signinResult);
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
        /// Gets fresh tokens with the stored refresh token; a failed discovery or any exception
        /// returns Unreachable built from the previous result instead of throwing.
        /// </summary>
        protected override async Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult signinResult)
        {
            HttpClient httpClient = HttpClientFactory.CreateClient();

            try
            {
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);

                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return SigninResult.Unreachable(signinResult);
                }

                return await CompleteWithRefreshTokenAsync(httpClient, options, disco, signinResult);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, "Unexpected exception");
                return SigninResult.Unreachable(signinResult);
            }
        }

        /// <summary>
        /// lastSigninResult is only checked for null; sign-out here touches only the Google
        /// session, and the client is built here too, so it works before any sign-in in this
        /// process.
        /// </summary>
        public override async Task SignoutAsync(SigninResult lastSigninResult)
        {
            if (lastSigninResult == null)
            {
                throw new ArgumentNullException(nameof(lastSigninResult));
            }

            if (googleApiClient == null)
            {
                var androidActivityAccessor = ServiceProvider.GetRequiredService<AndroidActivityAccessor>();

                var gso = new GoogleSignInOptions.Builder(GoogleSignInOptions.DefaultSignIn)
                    .RequestEmail()
                    .RequestProfile()
                    .RequestIdToken(options.GoogleOAuth2ClientId)
                    .Build();

                googleApiClient = new GoogleApiClient.Builder(androidActivityAccessor.CurrentActivity)
                    .AddApi(Auth.GOOGLE_SIGN_IN_API, gso)
                    .Build();
            }

            await GoogleSignOutAsync(googleApiClient);
        }

        private async Task GoogleSignOutAsync(GoogleApiClient googleApiClient)
        {
            // Sign-out needs a connected client; the connection is awaited off the UI thread, so
            // IsConnected reflects its outcome.
            await Task.Run(() => googleApiClient.BlockingConnect());

            // When the blocking connect fails, no sign-out happens and the method returns without
            // error.
            if (googleApiClient.IsConnected)
            {
                var result = await Auth.GoogleSignInApi.SignOut(googleApiClient);
                // Reconnects the client after sign-out so the next call starts from a connected
                // client.
                googleApiClient.Disconnect();
                googleApiClient.Connect();
            }
        }
    }
}
