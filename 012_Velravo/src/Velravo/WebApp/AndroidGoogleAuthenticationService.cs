/*
 * Signs a user in with Google Sign-In through a GoogleApiClient, then trades the Google ID token
 * at the app's own OAuth2 token endpoint for its own tokens. SigninWithArgsAsync builds the client
 * on first use, signs out of Google so the account choice is offered again, starts the sign-in
 * intent through the main activity and awaits a TaskCompletionSource. HandleGoogleSignin completes
 * that source: AbortedByUser on cancel, null on any failure, or the base class's
 * CompleteWithAccessTokenAsync result. SignoutAsync builds the same client if needed and shares
 * the sign-out step; refresh uses discovery and the base class's CompleteWithRefreshTokenAsync.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;
using Android.Runtime;
using IdentityModel.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Velravo.WebApp
{
    /// <summary>
    /// Android Google authentication service class.
    /// </summary>
    /// <remarks>
    /// Prerequisites:
    /// <list type="bullet">
    /// <item><description>Requires <see cref="AndroidActivityAccessor"/>.</description></item>
    /// </list>
    /// </remarks>
    public class AndroidGoogleAuthenticationService : OAuth2AuthenticationServiceBase, IAuthenticationService
    {
        /// <summary>
        /// EndPoint, falling back to Authority, is the discovery address; GoogleOAuth2ClientId is
        /// the ID the Google ID token is requested for.
        /// </summary>
        private readonly AndroidGoogleAuthenticationServiceOptions options;

        /// <summary>
        /// Built by whichever of SigninWithArgsAsync or SignoutAsync runs first, bound to the
        /// activity current then, and reused afterwards.
        /// </summary>
        private GoogleApiClient googleApiClient;


        /// <summary>
        /// Gets the authentication method name.
        /// </summary>
        public override string AuthenticationMethod => "oauth2-google";


        public AndroidGoogleAuthenticationService(
            IServiceProvider serviceProvider,
            IHttpClientFactory httpClientFactory,
            IOptions<AndroidGoogleAuthenticationServiceOptions> options,
            ILogger<AndroidGoogleAuthenticationService> logger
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
        protected override async Task<SigninResult> SigninWithArgsAsync(SigninArguments args)
        {
            // Completed by HandleGoogleSignin once the sign-in activity returns; awaited at the
            // end of this method.
            var tcs = new TaskCompletionSource<SigninResult>();

            var accessor = ServiceProvider.GetRequiredService<AndroidActivityAccessor>();

            if (googleApiClient == null)
            {
                // Asks for email, profile and an ID token for GoogleOAuth2ClientId; that ID token
                // is what the token endpoint receives.
                GoogleSignInOptions gso = new GoogleSignInOptions
                    .Builder(GoogleSignInOptions.DefaultSignIn)
                    .RequestEmail()
                    .RequestProfile()
                    .RequestIdToken(options.GoogleOAuth2ClientId)
                    .Build();

                googleApiClient = new GoogleApiClient
                    .Builder(accessor.CurrentActivity)
                    .AddApi(Auth.GOOGLE_SIGN_IN_API, gso)
                    .Build();
            }

            // Perform a sign out to force user select.
            await GoogleSignOutAsync(googleApiClient);

            // Begin Google login.
            Intent signInIntent = Auth.GoogleSignInApi.GetSignInIntent(googleApiClient);

            // The callback gets the result intent and code; the scope is args.Scope when set,
            // otherwise options.Scope, so a null args.Scope with options.Scope "openid profile"
            // sends "openid profile".
            accessor.MainActivity.StartActivityForResult(
                signInIntent,
                (data, resultCode) =>
                {
                    // HandleGoogleSignin reports its outcome through tcs, not through the task it
                    // returns.
                    HandleGoogleSignin(data, resultCode, args.Scope ?? options.Scope, tcs);
                });

            // Does not return until HandleGoogleSignin has set the result.
            return await tcs.Task;
        }

        /// <summary>
        /// Turns a Google sign-in activity result into a SigninResult and sets it on tcs; scope
        /// goes both into the token request and to CompleteWithAccessTokenAsync.
        /// </summary>
        private async Task HandleGoogleSignin(Intent data, Result resultCode, string scope, TaskCompletionSource<SigninResult> tcs)
        {
            SigninResult signinResult = null;

            // User canceled? Manage ActivityResult
            if (resultCode == Result.Canceled)
            {
                // A cancelled activity yields a result flagged as aborted by the user rather than
                // null.
                signinResult = new SigninResult
                {
                    AbortedByUser = true
                };
            }
            else
            {
                // Get Google login result.
                GoogleSignInResult result = Auth.GoogleSignInApi.GetSignInResultFromIntent(data);

                // Check if Google sign in procedure is done.
                if (result != null && result.IsSuccess)
                {
                    // Reached only when Google reports success; a missing or failed Google result
                    // leaves signinResult null and logs nothing.
                    var httpClient = HttpClientFactory.CreateClient();

                    TokenResponse tokenResponse = null;
                    try
                    {
                        // Discover endpoints from metadata
                        var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                        // Discovery failure is logged and leaves signinResult null.
                        if (disco.IsError)
                        {
                            Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                        }
                        else
                        {
                            // Request token from authentication server.
                            tokenResponse = await httpClient.RequestTokenAsync(new VelravoIdGoogleTokenRequest
                            {
                                Address = disco.TokenEndpoint,

                                ClientId = options.ClientId,

                                IdentityToken = result.SignInAccount.IdToken,
                                Scope = scope
                            });

                            // On an error response both the error and the raw body are logged, and
                            // signinResult stays null.
                            if (tokenResponse.IsError)
                            {
                                Logger.LogWarning(tokenResponse.Exception, "Error while calling authentication endpoint: {Error}", tokenResponse.Error);
                                Logger.LogWarning(tokenResponse.Raw);
                            }
                            else
                            {
                                // The base class builds the final result from the token response,
                                // discovery data and scope.
                                signinResult = await CompleteWithAccessTokenAsync(httpClient, options, disco, tokenResponse, scope);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.LogError(exc, "Unexpected exception");
                    }

                }
            }

            // Runs on every branch, so the awaiting sign-in gets null, an aborted result or a full
            // result.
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
        /// Performs a sign in with a refresh token.
        /// </summary>
        protected async override Task<SigninResult> SigninWithRefreshTokenAsync(SigninResult signinResult)
        {
            // Discovery failure or any exception yields null instead of throwing.
            var httpClient = HttpClientFactory.CreateClient();
            try
            {
                // Discover endpoints from metadata
                var disco = await httpClient.GetDiscoveryDocumentAsync(options.EndPoint ?? options.Authority);
                if (disco.IsError)
                {
                    Logger.LogWarning(disco.Exception, "Error while discovering authentication endpoint: {Error}", disco.Error);
                    return null;
                }

                // The refresh exchange is left to the base class with the discovered endpoints.
                return await CompleteWithRefreshTokenAsync(httpClient, options, disco, signinResult);
            }
            catch (Exception exc)
            {
                Logger.LogError(exc, "Unexpected exception");
                return null;
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null last result; otherwise signs out of Google only,
        /// building the client with the sign-in settings when no sign-in ran yet.
        /// </summary>
        public override async Task SignoutAsync(SigninResult lastSigninResult)
        {
            if (lastSigninResult == null)
                throw new ArgumentNullException(nameof(lastSigninResult));

            if (googleApiClient == null)
            {
                var accessor = ServiceProvider.GetRequiredService<AndroidActivityAccessor>();

                GoogleSignInOptions gso = new GoogleSignInOptions
                    .Builder(GoogleSignInOptions.DefaultSignIn)
                    .RequestEmail()
                    .RequestProfile()
                    .RequestIdToken(options.GoogleOAuth2ClientId)
                    .Build();

                googleApiClient = new GoogleApiClient
                    .Builder(accessor.CurrentActivity)
                    .AddApi(Auth.GOOGLE_SIGN_IN_API, gso)
                    .Build();
            }

            await GoogleSignOutAsync(googleApiClient);
        }

        /// <summary>
        /// Shared by sign-in, to force account selection, and by SignoutAsync.
        /// </summary>
        private async Task GoogleSignOutAsync(GoogleApiClient googleApiClient)
        {
            // The connection is awaited off the UI thread, so IsConnected reflects its outcome.
            await Task.Run(() => googleApiClient.BlockingConnect());
            // If the connection failed, no sign-out happens and no error is reported.
            if (googleApiClient.IsConnected)
            {
                // The Google sign-out result is awaited before the client is cycled.
                await Auth.GoogleSignInApi.SignOut(googleApiClient);
                // Disconnect then Connect leaves the client reconnecting for the next sign-in
                // intent; Connect returns without waiting.
                googleApiClient.Disconnect();
                googleApiClient.Connect();
            }
        }
    }
}
