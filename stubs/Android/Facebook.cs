// Stands in for Facebook login (Xamarin.Facebook, Xamarin.Facebook.Login): the login screen signs in with
// the access token a run gives in the data folder's file "facebook-access-token" (with no such file the
// user cancels).
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;

namespace Xamarin.Facebook
{
    public class FacebookException : Java.Lang.RuntimeException
    {
        public FacebookException(string message) : base(message) { }
    }

    public interface IFacebookCallback
    {
        void OnCancel();
        void OnError(FacebookException error);
        void OnSuccess(Java.Lang.Object result);
    }

    public interface ICallbackManager
    {
        bool OnActivityResult(int requestCode, int resultCode, Intent data);
    }

    public static class CallbackManagerFactory
    {
        public static ICallbackManager Create() => new CallbackManager();
    }

    /// <summary>Hands the login screen's result to the callback registered for it.</summary>
    internal sealed class CallbackManager : Java.Lang.Object, ICallbackManager
    {
        internal IFacebookCallback Callback { get; set; }

        public bool OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            if (requestCode != Login.LoginManager.RequestCode)
                return false;
            var token = data?.GetStringExtra(Login.LoginManager.ExtraAccessToken);
            // Every result other than Ok with a token is reported as a cancel, so OnError is never
            // called, where the real SDK reports login failures through it.
            if ((Result)resultCode == Result.Ok && token != null)
                Callback?.OnSuccess(new Login.LoginResult(new AccessToken(token)));
            else
                Callback?.OnCancel();
            return true;
        }
    }

    public class AccessToken : Java.Lang.Object
    {
        public AccessToken(string token) { Token = token; }
        public string Token { get; }
    }
}

namespace Xamarin.Facebook.Login
{
    public class LoginResult : Java.Lang.Object
    {
        public LoginResult(AccessToken accessToken) { AccessToken = accessToken; }
        public AccessToken AccessToken { get; }
    }

    public class LoginManager : Java.Lang.Object
    {
        internal const int RequestCode = 64206;
        internal const string ExtraAccessToken = "facebookAccessToken";
        private readonly List<CallbackManager> managers = new List<CallbackManager>();

        public static LoginManager Instance { get; } = new LoginManager();

        public void RegisterCallback(ICallbackManager callbackManager, IFacebookCallback callback)
        {
            var manager = (CallbackManager)callbackManager;
            manager.Callback = callback;
            if (!managers.Contains(manager))
                managers.Add(manager);
        }

        /// <summary>
        /// The permissions are ignored, where the real SDK asks the user to grant them.
        /// </summary>
        public void LogInWithReadPermissions(Activity activity, ICollection<string> permissions)
        {
            var intent = new Intent("com.facebook.FacebookActivity")
            {
                Answer = () =>
                {
                    var file = Path.Combine(ActivityThread.DataDir, "facebook-access-token");
                    return File.Exists(file)
                        ? (Result.Ok, new Intent().PutExtra(ExtraAccessToken, File.ReadAllText(file).Trim()))
                        : (Result.Canceled, null);
                },
            };
            activity.StartActivityForResult(intent, RequestCode);
        }

    }
}
