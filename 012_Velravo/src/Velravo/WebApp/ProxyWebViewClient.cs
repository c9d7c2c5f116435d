using Android.Content;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Webkit;
using Android.Widget;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Velravo.WebApp
{
    class ProxyWebViewClient : WebViewClient
    {
        readonly MainActivity activity;
        readonly Dispatcher dispatcher;
        readonly string indexHtml;
        /// <summary>
        /// Stops later load or navigation commands from raising AppLoaded again.
        /// </summary>
        bool appLoaded;
        /// <summary>
        /// Lets pages from any origin read the JSON replies.
        /// </summary>
        private static readonly Dictionary<string, string> defaultResponseHeaders = new Dictionary<string, string>() { { "Access-Control-Allow-Origin", "*" } };
        /// <summary>
        /// Shared byte arrays; each response wraps them in a new MemoryStream, so read positions
        /// are never shared.
        /// </summary>
        private static readonly byte[] responseOk = Encoding.UTF8.GetBytes("{\"result\":\"OK\"}");
        private static readonly byte[] responseCanceled = Encoding.UTF8.GetBytes("{\"result\":\"ERROR\",\"resultCode\":\"CANCELED\"}");

        /// <summary>
        /// True until the page sends an isRoot value that is not true.
        /// </summary>
        public bool IsRoot { get; private set; } = true;

        public ProxyWebViewClient(MainActivity activity, Dispatcher dispatcher, string indexHtml)
        {
            this.activity = activity;
            this.dispatcher = dispatcher;
            this.indexHtml = indexHtml;
        }

        public event EventHandler AppLoaded;

        protected void OnAppLoaded()
        {
            AppLoaded?.Invoke(this, EventArgs.Empty);
        }

        public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            Android.Net.Uri requestUrl = request.Url;
            Android.Util.Log.Debug("WEBAPP", "Evaluating URL: " + requestUrl);

            // Command: set-navigation to determine if we are the root of hte navigation

            if (requestUrl.Scheme == "http" && requestUrl.Host == "localhost" && requestUrl.Path == "/_command/v1/set-navigation")
            {
                Android.Util.Log.Debug("WEBAPP", "Intercepted set navigation");
                if (!appLoaded)
                {
                    appLoaded = true;
                    // Requests are intercepted off the UI thread, so the event is posted to the UI
                    // thread.
                    activity.RunOnUiThread(OnAppLoaded);
                }

                // d carries URL-encoded JSON; for example %7B%22isRoot%22%3Afalse%7D decodes to
                // {"isRoot":false} and sets IsRoot to false.
                string content = requestUrl.GetQueryParameter("d");

                if (content != null)
                {
                    content = System.Uri.UnescapeDataString(content);
                    var j = JObject.Parse(content);
                    // A missing isRoot or a JSON null gives false, because a null bool? is not
                    // equal to true.
                    IsRoot = (bool?)j["isRoot"] == true;
                }

                return new WebResourceResponse("application/json", "utf-8", 200, "OK", defaultResponseHeaders, new MemoryStream(responseOk));
            }
            else if (requestUrl.Scheme == "http" && requestUrl.Host == "localhost" && requestUrl.Path == "/_command/v1/app-loaded")
            {
                Android.Util.Log.Debug("WEBAPP", "Intercepted app loaded");
                if (!appLoaded)
                {
                    appLoaded = true;
                    activity.RunOnUiThread(OnAppLoaded);
                }

                string content = requestUrl.GetQueryParameter("d");

                // Unlike set-navigation, a blank d is ignored here as well as a missing one.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    content = System.Uri.UnescapeDataString(content);
                    var j = JObject.Parse(content);
                    IsRoot = (bool?)j["isRoot"] == true;
                }

                return new WebResourceResponse("application/json", "utf-8", 200, "OK", defaultResponseHeaders, new MemoryStream(responseOk));
            }

            // Command: ask-nfc-enable

            else if (requestUrl.Scheme == "http" && requestUrl.Host == "localhost" && requestUrl.Path == "/_command/v1/ask-nfc-enable")
            {
                Android.Util.Log.Debug("WEBAPP", "Intercepted ask nfc enable");

                Intent intent;
                // Devices from API level 16 open the NFC settings screen; older ones open the
                // general wireless settings.
                if ((int)Build.VERSION.SdkInt >= 16)
                {
                    intent = new Intent("android.settings.NFC_SETTINGS");
                }
                else
                {
                    intent = new Intent("android.settings.WIRELESS_SETTINGS");
                }

                activity.StartActivity(intent);
                return new WebResourceResponse("application/json", "utf-8", 200, "OK", defaultResponseHeaders, new MemoryStream(responseOk));
            }

            // Home page

            else if (requestUrl.Scheme == "http" && requestUrl.Host == "localhost" && (requestUrl.Path == "/" || requestUrl.Path == "/home"))
            {
                Android.Util.Log.Debug("WEBAPP", "Intercepted home page");
                // The page is sent without the CORS header that the command replies carry.
                return new WebResourceResponse("text/html", "utf-8", 200, "OK", null, new MemoryStream(Encoding.UTF8.GetBytes(indexHtml)));
            }

            // Files from assets

            else if (requestUrl.Scheme == "http" && requestUrl.Host == "localhost" && requestUrl.Path.StartsWith("/webapp/", StringComparison.OrdinalIgnoreCase))
            {
                Android.Util.Log.Debug("WEBAPP", "Intercepted assets URL: " + requestUrl);
                string contentType = MimeSupport.GetMimeTypeFromExtension(System.IO.Path.GetExtension(requestUrl.Path)) ?? "application/octet-stream";

                Stream assetStream = null;

                try
                {
                    // The URL path without its leading slash is the asset path, for example
                    // /webapp/js/app.js opens webapp/js/app.js; any failure to open counts as not
                    // found.
                    assetStream = activity.Assets.Open(requestUrl.Path.Substring(1));
                }
                catch
                {
                    assetStream = null;
                }


                if (assetStream != null)
                {
                    // JSON and text types are labelled utf-8; other types get no encoding.
                    string encoding = (contentType == "application/json" || contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)) ? "utf-8" : null;
                    Android.Util.Log.Debug("WEBAPP", $"Sending asset: {requestUrl}, mimeType = {contentType}, encoidng = {encoding}");
                    return new WebResourceResponse(contentType, encoding, 200, "OK", null, assetStream);
                }
                else
                {
                    Android.Util.Log.Warn("WEBAPP", "Asset not found: " + requestUrl);
                    // A 404 with no body.
                    return new WebResourceResponse("text/plain", "utf-8", 404, "Not found", null, null);
                }
            }

            // Commands and resources via the dispatcher

            else if (requestUrl.Scheme == "http" && requestUrl.Host == "localhost" && (requestUrl.Path == "/_graph" || requestUrl.Path.StartsWith("/_command/", StringComparison.OrdinalIgnoreCase)))
            {
                Android.Util.Log.Debug("WEBAPP", "Intercepted command/content URL: " + requestUrl);
                // a names the action and d carries the payload, which is decoded and passed to the
                // dispatcher as a UTF-8 stream.
                string action = requestUrl.GetQueryParameter("a");
                string content = requestUrl.GetQueryParameter("d");

                if (content != null)
                {
                    content = System.Uri.UnescapeDataString(content);
                }

                Stream contentStream = null;

                if (content != null)
                {
                    contentStream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                }

                DispatchResponse response = null;

                try
                {
                    using (var scope = activity.ServiceProvider.CreateScope())
                    {
                        // Result blocks this request thread until dispatch finishes; the scope is
                        // disposed right afterwards, so scoped services live for one request.
                        response = dispatcher.Dispatch(action, requestUrl.Path, contentStream, scope.ServiceProvider).Result;
                    }
                }
                catch (Exception ex)
                {
                    // Result wraps failures in an AggregateException, so cancellation is checked
                    // both directly and as the inner exception, and the page gets a CANCELED JSON
                    // reply instead of an error; any other exception is rethrown.
                    if (ex is TaskCanceledException || ex is AggregateException && ex.InnerException is TaskCanceledException)
                    {
                        return new WebResourceResponse("application/json", "utf-8", 200, "OK", defaultResponseHeaders, new MemoryStream(responseCanceled));
                    }
                    else
                    { 
                        throw;
                    }
                }

                if (response != null && response.IsHandled)
                {
                    if (response.MimeType == null)
                    {
                        // A handled command with no MIME type gets the generic OK JSON.
                        return new WebResourceResponse("application/json", "utf-8", 200, "OK", defaultResponseHeaders, new MemoryStream(responseOk));
                    }
                    else
                    {
                        return new WebResourceResponse(response.MimeType, response.Encoding, 200, "OK", defaultResponseHeaders, response.GetReasponseStreamForReading());
                    }
                }
                else
                {
                    // A null or unhandled dispatch result becomes a 404.
                    return new WebResourceResponse("text/plain", "utf-8", 404, "Not found", null, null);
                }
            }

            else
            {
                return base.ShouldInterceptRequest(view, request);
            }
            
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            string url = request.Url.ToString();
            Android.Util.Log.Debug("WEBAPP", "REQUEST: " + url);

            // Returning false lets the WebView load every URL itself; the request is only logged.
            return false;
        }
    }
}
