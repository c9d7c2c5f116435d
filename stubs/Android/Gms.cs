// Stands in for Google Play Services (Xamarin.GooglePlayServices.Auth, .Base, .Location, .Tasks): Google
// sign-in with the account a run gives in the data folder's file "google-id-token" (its ID token; with no
// such file the user backs out of the account picker).
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common.Apis;

namespace Android.Gms.Common.Apis
{
    public class Api : Java.Lang.Object
    {
        internal Api(string name) { Name = name; }
        internal string Name { get; }
    }

    public class Statuses : Java.Lang.Object
    {
        public bool IsSuccess => true;
    }

    public class GoogleApiClient : Java.Lang.Object
    {
        private GoogleApiClient() { }

        public bool IsConnected { get; private set; }
        /// <summary>
        /// The client counts as connected at once, where the real client connects asynchronously
        /// and reports through its callbacks.
        /// </summary>
        public void Connect() => IsConnected = true;
        public void BlockingConnect() => Connect();
        public void Disconnect() => IsConnected = false;

        public class Builder : Java.Lang.Object
        {
            public Builder(Context context) { }
            public Builder AddApi(Api api, GoogleSignInOptions options) => this;
            public GoogleApiClient Build() => new GoogleApiClient();
        }
    }
}

namespace Android.Gms.Auth.Api
{
    public static class Auth
    {
        public static global::Android.Gms.Common.Apis.Api GOOGLE_SIGN_IN_API { get; } = new global::Android.Gms.Common.Apis.Api("Auth.GOOGLE_SIGN_IN_API");
        public static IGoogleSignInApi GoogleSignInApi { get; } = new GoogleSignInApi();
    }
}

namespace Android.Gms.Auth.Api.SignIn
{
    public interface IGoogleSignInApi
    {
        Intent GetSignInIntent(GoogleApiClient client);
        GoogleSignInResult GetSignInResultFromIntent(Intent data);
        Task<Statuses> SignOut(GoogleApiClient client);
    }

    internal sealed class GoogleSignInApi : IGoogleSignInApi
    {
        private const string ExtraIdToken = "googleSignInIdToken";

        /// <summary>The account picker: it signs in with the ID token the run gives, or is backed out of.</summary>
        public Intent GetSignInIntent(GoogleApiClient client) => new Intent("com.google.android.gms.auth.GOOGLE_SIGN_IN")
        {
            Answer = () =>
            {
                var file = Path.Combine(ActivityThread.DataDir, "google-id-token");
                return File.Exists(file)
                    ? (Result.Ok, new Intent().PutExtra(ExtraIdToken, File.ReadAllText(file).Trim()))
                    : (Result.Canceled, null);
            },
        };

        public GoogleSignInResult GetSignInResultFromIntent(Intent data)
        {
            var idToken = data?.GetStringExtra(ExtraIdToken);
            return new GoogleSignInResult(idToken == null ? null : new GoogleSignInAccount(idToken));
        }

        /// <summary>
        /// Sign-out always succeeds without contacting any service.
        /// </summary>
        public Task<Statuses> SignOut(GoogleApiClient client) => Task.FromResult(new Statuses());
    }

    public class GoogleSignInAccount : Java.Lang.Object
    {
        internal GoogleSignInAccount(string idToken) { IdToken = idToken; }
        public string IdToken { get; }
    }

    public class GoogleSignInResult : Java.Lang.Object
    {
        internal GoogleSignInResult(GoogleSignInAccount account) { SignInAccount = account; }
        public bool IsSuccess => SignInAccount != null;
        public GoogleSignInAccount SignInAccount { get; }
    }

    public class GoogleSignInOptions : Java.Lang.Object
    {
        public static GoogleSignInOptions DefaultSignIn { get; } = new GoogleSignInOptions();

        public class Builder : Java.Lang.Object
        {
            public Builder(GoogleSignInOptions options) { }
            public Builder RequestEmail() => this;
            public Builder RequestProfile() => this;
            /// <summary>
            /// The server client ID is ignored, and the ID token is whatever the run's file holds.
            /// </summary>
            public Builder RequestIdToken(string serverClientId) => this;
            public GoogleSignInOptions Build() => new GoogleSignInOptions();
        }
    }
}
