using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.App;
using Velravo.WebApp;
using IdentityModel.Client;
using Microsoft.Extensions.DependencyInjection;

namespace ToolboxNfc
{
    [Activity(Label = "FinderAuthenticationActivity", NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, Exported = true)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable },
        DataScheme = "finder",
        DataHost = "callback")]
    public class FinderAuthenticationActivity : AppCompatActivity
    {
        #region fields

        private WebView web_view;
        private AndroidFinderAuthenticationService authService;

        #endregion

        #region events

        /// <inheritdoc/>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.FinderWebView);

            var services = ((MainApplication)Application).ServiceProvider;
            // GetServices returns every registered IAuthenticationService, and all four providers
            // are registered under that interface. SingleOrDefault throws if more than one reports
            // "oauth2-finder". The cast expects the match to be the
            // AndroidFinderAuthenticationService registered by UseFinderAuthentication.
            authService = (AndroidFinderAuthenticationService)services.GetServices<IAuthenticationService>().Where(x => x.AuthenticationMethod == "oauth2-finder").SingleOrDefault();
            web_view = FindViewById<WebView>(Resource.Id.Web_View);

            // Until OnNewIntent unsubscribes it, a detach counts as the user abandoning the
            // sign-in.
            web_view.ViewDetachedFromWindow += Web_view_ViewDetachedFromWindow;
            web_view.Settings.JavaScriptEnabled = true;

            web_view.SetWebViewClient(new FinderAuthWebClient());

            string url = authService.GetAuthorizeUrl();
            web_view.LoadUrl(url);

            ClearCookies(this);
        }

        private void Web_view_ViewDetachedFromWindow(object sender, View.ViewDetachedFromWindowEventArgs e)
        {
            authService.NotifySignIn(new AndroidFinderSignInResponse() { AbortedByUser = true });
        }

        class DebugClient : WebChromeClient
        {
            public override bool OnConsoleMessage(ConsoleMessage consoleMessage)
            {
                Console.WriteLine("*********** " + consoleMessage.Message());
                return base.OnConsoleMessage(consoleMessage);
            }
        }

        /// <summary>
        ///Clears the stored cookies.
        /// </summary>
        private static void ClearCookies(Context context)
        {
            // API level 22 and newer use RemoveAllCookies plus Flush, which writes the cleared
            // state to storage. Older levels fall back to the CookieSyncManager sequence.
            if ((int)Build.VERSION.SdkInt >= 22)
            {
                CookieManager.Instance.RemoveAllCookies(null);
                CookieManager.Instance.Flush();
            }
            else
            {
                CookieSyncManager cookieSyncMngr = CookieSyncManager.CreateInstance(context);
                cookieSyncMngr.StartSync();
                CookieManager cookieManager = CookieManager.Instance;
                cookieManager.RemoveAllCookie();
                cookieManager.RemoveSessionCookie();
                cookieSyncMngr.StopSync();
                cookieSyncMngr.Sync();
            }
        }

        #endregion

        /// <inheritdoc/>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // If the intent or its Data is null, all three values are null and are still sent to
            // NotifySignIn.
            string code = intent?.Data?.GetQueryParameter("code");
            string state = intent?.Data?.GetQueryParameter("state");
            string scope = intent?.Data?.GetQueryParameter("scope");

            // The web view detaches once the activity finishes: that is no abort any more.
            web_view.ViewDetachedFromWindow -= Web_view_ViewDetachedFromWindow;
            authService.NotifySignIn(new AndroidFinderSignInResponse()
            {
                Code = code,
                State = state,
                Scope = scope,
            });

            Finish();
        }

        public class FinderAuthWebClient : WebViewClient
        {
            [Obsolete]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                if (url.StartsWith("finder://callback"))
                {
                    Intent intent = new Intent(Intent.ActionView);
                    intent.SetData(Android.Net.Uri.Parse(url));
                    view.Context.StartActivity(intent);
                    return true;
                }
                return false;
            }
        }
    }
}
