using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Webkit;
using AndroidX.AppCompat.App;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace ToolboxNfc
{
    [Activity(Label = "AppleAuthenticationActivity", NoHistory = true, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "apple", DataHost = "callback")]
    public class AppleAuthenticationActivity : AppCompatActivity
    {
        private WebView web_view;
        private Velravo.WebApp.AndroidAppleAuthenticationService authService;

        public class AppleAuthWebClient : WebViewClient
        {
            [Obsolete]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // This prefix matches the scheme and host in the intent filter, so the new intent
                // comes back to this activity; returning true stops the WebView from loading it,
                // and any other URL returns false and loads as usual.
                if (url.StartsWith("apple://callback"))
                {
                    Intent intent = new Intent(Intent.ActionView);
                    intent.SetData(Android.Net.Uri.Parse(url));
                    view.Context.StartActivity(intent);
                    return true;
                }

                return false;
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_apple_authentication);

            var services = ((Velravo.WebApp.MainApplication)Application).ServiceProvider;
            // SingleOrDefault throws if two services match; if none matches, authService is null
            // and GetAuthorizeUrl below throws, and the cast fails if the match is another service
            // type.
            this.authService = (Velravo.WebApp.AndroidAppleAuthenticationService)services
                .GetServices<Velravo.WebApp.IAuthenticationService>()
                .Where(x => x.AuthenticationMethod == "oauth2-apple")
                .SingleOrDefault();

            this.web_view = this.FindViewById<WebView>(Resource.Id.apple_authentication_webview);
            this.web_view.Settings.JavaScriptEnabled = true;
            this.web_view.SetWebViewClient(new AppleAuthWebClient());

            string authorizeUrl = this.authService.GetAuthorizeUrl();
            this.web_view.LoadUrl(authorizeUrl);

            ClearCookies(this);
        }

        // From API 22 (LollipopMr1) on, all cookies are removed and flushed to storage; older
        // versions go through CookieSyncManager instead.
        static void ClearCookies(Context context)
        {
            if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.LollipopMr1)
            {
                Android.Webkit.CookieManager.Instance.RemoveAllCookies(null);
                Android.Webkit.CookieManager.Instance.Flush();
            }
            else
            {
                var cookieSyncMngr = CookieSyncManager.CreateInstance(context);
                cookieSyncMngr.StartSync();
                var cookieManager = Android.Webkit.CookieManager.Instance;
                cookieManager.RemoveAllCookie();
                cookieManager.RemoveSessionCookie();
                cookieSyncMngr.StopSync();
                cookieSyncMngr.Sync();
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // If the intent or its data is missing, both values are null and are still passed to
            // NotifySignIn.
            string token = intent?.Data?.GetQueryParameter("token");
            string state = intent?.Data?.GetQueryParameter("state");

            this.authService.NotifySignIn(
                new Velravo.WebApp.AndroidAppleSignInResponse
                {
                    Token = token,
                    State = state
                });

            this.Finish();
        }
    }
}
