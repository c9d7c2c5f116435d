/*
 * Serves the web app from inside the app by answering WebView http requests to host localhost
 * itself. ShouldInterceptRequest sorts each such request by path: the set-navigation command
 * records whether the page is at its root and raises AppLoaded once; paths under /webapp/ are read
 * from the Android assets; /_graph and other /_command/ paths go to the Dispatcher inside a fresh
 * service scope; any other localhost path gets the indexHtml page. Requests to other hosts or
 * schemes are passed to the base WebViewClient.
 */
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Webkit;
using Bliss2;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Velravo.WebApp
{
    class ProxyWebViewClient : WebViewClient
    {
        private readonly MainActivity activity;
        private readonly Dispatcher dispatcher;
        private readonly string indexHtml;

        /// <summary>
        /// Set by the first set-navigation command, so AppLoaded fires only once per client
        /// instance.
        /// </summary>
        private bool appLoaded = false;

        /// <summary>
        /// Added to command responses so the page's script can read them from any origin.
        /// </summary>
        private static readonly Dictionary<string, string> defaultResponseHeaders =
            new Dictionary<string, string>() { { "Access-Control-Allow-Origin", "*" } };

        private static readonly byte[] responseOk = Encoding.UTF8.GetBytes("{\"result\":\"OK\"}");
        private static readonly byte[] responseCanceled =
            Encoding.UTF8.GetBytes("{\"result\":\"ERROR\",\"resultCode\":\"CANCELED\"}");

        /// <summary>
        /// Stays true until the page reports otherwise through set-navigation.
        /// </summary>
        public bool IsRoot
        {
            get;
            private set;
        } = true;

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
            Android.Net.Uri url = request.Url;

            Log.Debug("WEBAPP", "Evaluating URL: " + url);

            if (url.Scheme == "http" && url.Host == "localhost" && url.Path == "/_command/v1/set-navigation")
            {
                Log.Debug("WEBAPP", "Intercepted set navigation");

                if (!appLoaded)
                {
                    appLoaded = true;
                    // ShouldInterceptRequest runs off the UI thread, so the event is posted to the
                    // UI thread.
                    activity.RunOnUiThread(OnAppLoaded);
                }

                var data = url.GetQueryParameter("d");

                if (data != null)
                {
                    data = System.Uri.UnescapeDataString(data);
                    // The d parameter holds JSON; isRoot true gives true, while false, null or a
                    // missing key gives false. Example: d={"isRoot":false} sets IsRoot to false.
                    IsRoot = (bool?)JObject.Parse(data)["isRoot"] == true;
                }

                return new WebResourceResponse("application/json", "utf-8", 200, "OK",
                    defaultResponseHeaders, new MemoryStream(responseOk));
            }
            else if (url.Scheme == "http" && url.Host == "localhost" && url.Path.StartsWith("/webapp/", StringComparison.InvariantCultureIgnoreCase))
            {
                Log.Debug("WEBAPP", "Intercepted assets URL: " + url);

                // Extensions the lookup does not know are served as application/octet-stream.
                var mimeType = MimeSupport.GetMimeTypeFromExtension(Path.GetExtension(url.Path)) ?? "application/octet-stream";
                Stream assetStream = null;

#pragma warning disable CA1031
                // Path.Substring(1) removes the leading slash
                try
                {
                    // Example: the path /webapp/app.js opens the asset webapp/app.js; any failure
                    // to open it becomes the 404 below.
                    assetStream = activity.Assets.Open(url.Path.Substring(1));
                }
                catch
                {
                    assetStream = null;
                }
#pragma warning restore

                if (assetStream != null)
                {
                    // Only JSON and text types are given a charset; other assets are sent with
                    // none.
                    var encoding = mimeType == "application/json" || mimeType.StartsWith("text/", StringComparison.InvariantCultureIgnoreCase) ?
                        "utf-8" : null;

                    Log.Debug("WEBAPP", $"Sending asset: {url}, mimeType = {mimeType}, encoidng = {encoding}");

                    return new WebResourceResponse(mimeType, encoding, 200, "OK", null, assetStream);
                }
                else
                {
                    Log.Warn("WEBAPP", "Asset not found: " + url);

                    return new WebResourceResponse("text/plain", "utf-8", 404, "Not found", null, null);
                }
                
            }
            else if (url.Scheme == "http" && url.Host == "localhost")
            {
                // Localhost paths that match neither test drop out of this block and get the home
                // page below.
                if (url.Path == "/_graph" || url.Path.StartsWith("/_command/", StringComparison.InvariantCultureIgnoreCase))
                {
                    Log.Debug("WEBAPP", "Intercepted command/content URL: " + url);

                    // a names the action and d carries the URL-escaped request body.
                    var action = url.GetQueryParameter("a");
                    var body = url.GetQueryParameter("d");
                    if (body != null)
                    {
                        body = System.Uri.UnescapeDataString(body);
                    }

                    Stream requestBody = null;
                    if (body != null)
                    {
                        requestBody = new MemoryStream(Encoding.UTF8.GetBytes(body));
                    }

                    DispatchResponse response = null;

#pragma warning disable CA1031
                    try
                    {
                        // Each command gets its own DI scope, disposed once the dispatch has
                        // finished.
                        using (var scope = activity.ServiceProvider.CreateScope())
                        {
                            // ShouldInterceptRequest must return its response synchronously, so
                            // the dispatch is waited on here.
                            response = dispatcher.Dispatch(action, url.Path, requestBody, scope.ServiceProvider).Result;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Cancellation, bare or wrapped in an AggregateException by the wait,
                        // becomes the CANCELED JSON; any other exception propagates.
                        if ((exc is System.Threading.Tasks.TaskCanceledException) ||
                            (exc is AggregateException && exc.InnerException is System.Threading.Tasks.TaskCanceledException))
                        {
                            return new WebResourceResponse("application/json", "utf-8", 200, "OK",
                                defaultResponseHeaders, new MemoryStream(responseCanceled));
                        }
                        else
                        {
                            throw;
                        }
                    }
#pragma warning restore CA1031

                    // A handled response with no MIME type means success without a payload and is
                    // answered with the fixed OK JSON; a null or unhandled response gives 404.
                    if (response != null && response.IsHandled)
                    {
                        if (response.MimeType == null)
                        {
                            return new WebResourceResponse("application/json", "utf-8", 200, "OK",
                                defaultResponseHeaders, new MemoryStream(responseOk));
                        }
                        else
                        {
                            return new WebResourceResponse(response.MimeType, response.Encoding, 200, "OK",
                                defaultResponseHeaders, response.GetReasponseStreamForReading());
                        }
                    }
                    else
                    {
                        return new WebResourceResponse("text/plain", "utf-8", 404, "Not found", null, null);
                    }
                }
            }

            // Any localhost request not answered above, including the root path, gets indexHtml,
            // so every such path loads the same page.
            if (url.Scheme == "http" && url.Host == "localhost")
            {
                Log.Debug("WEBAPP", "Intercepted home page");

                byte[] bytes = Encoding.UTF8.GetBytes(indexHtml);

                return new WebResourceResponse("text/html", "utf-8", 200, "OK", null, new MemoryStream(bytes));
            }

            return base.ShouldInterceptRequest(view, request);
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            var url = request.Url.ToString();

            Log.Debug("WEBAPP", "REQUEST: " + url);

            // Returning false lets the WebView load every URL itself; this override only logs.
            return false;
        }
    }
}
