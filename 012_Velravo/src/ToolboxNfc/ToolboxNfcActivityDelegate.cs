/*
 * Connects MainActivity to the NFC service. Initialize stores the activity, makes sure the
 * database exists and returns the app's dispatcher builder. When Android reports a tag and NFC is
 * enabled, ExecuteNfcAction gives the tag to NfcService and sets the web page's setNfcRunning flag
 * to true; NfcService.Disconnect later sets it back to false.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Nfc;
using Android.Webkit;
using AndroidX.AppCompat.App;
using Microsoft.Extensions.DependencyInjection;
using Velravo.WebApp;
using Microsoft.Extensions.Logging;

namespace ToolboxNfc
{
    /// <summary>
    /// Provides an implementation of <see cref="IMainActivityDelegate"/> that
    /// forwards detected NFC tags to the NFC service.
    /// </summary>
    public class ToolboxNfcActivityDelegate : MainActivityDelegate
    {
        private readonly AndroidPlatformService platformService;
        private readonly ILoggerFactory loggerFactory;
        private MainActivity mainActivity;

        /// <summary>
        /// Constructs this activity delegate.
        /// </summary>
        public ToolboxNfcActivityDelegate(Velravo.WebApp.IToolboxNfcPlatformService platformService, ILoggerFactory loggerFactory)
        {
            if (platformService is null)
            {
                throw new ArgumentNullException(nameof(platformService));
            }
            if (loggerFactory is null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }
            // Throws InvalidCastException unless the registered platform service is an
            // AndroidPlatformService.
            this.platformService = (AndroidPlatformService)platformService;
            this.loggerFactory = loggerFactory;
        }

        /// <inheritdoc/>
        public override DispatcherBuilder Initialize(MainActivity activity)
        {
            // ExecuteNfcAction relies on this field, so Initialize must run first.
            this.mainActivity = activity;
            platformService.EnsureDatabaseExists();
            return App.CreateAppDispatcherBuilder();
        }

        /// <inheritdoc/>
        public override void ExecuteNfcAction(Tag tag)
        {
            if (mainActivity.NfcEnabled)
            {
                // INfcService is a singleton, so this is the same instance whose Connect created
                // the session. Connect must have run before a tag arrives, or SetTag finds no
                // session.
                var nfcService = (NfcService)mainActivity.ServiceProvider.GetRequiredService<INfcService>();
                nfcService.SetTag(tag);
                var webView = mainActivity.FindViewById<CustomWebView>(Resource.Id.webview);
                // EvaluateJavascript must run on the UI thread.
                mainActivity.RunOnUiThread(() =>
                {
                    webView.EvaluateJavascript("window.storeCommit('setNfcRunning', true)", null);
                });
            }
        }
    }
}
