// Stands in for Android.Webkit of Mono.Android: a WebView with no page engine. Each request the page
// makes (a line of the runner, or LoadUrl) goes to its WebViewClient on a background thread, as Android
// does; a request the client leaves is fetched from the network. Each answer and each script given to
// EvaluateJavascript is printed. A host the run maps ($ANDROIDHOST_HOSTS) is fetched from where it points.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views.InputMethods;

namespace Android.Webkit
{
    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        string Method { get; }
        bool IsForMainFrame { get; }
        bool IsRedirect { get; }
        IDictionary<string, string> RequestHeaders { get; }
    }

    internal sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url, bool isForMainFrame, bool isRedirect)
        {
            Url = Android.Net.Uri.Parse(url);
            IsForMainFrame = isForMainFrame;
            IsRedirect = isRedirect;
        }

        public Android.Net.Uri Url { get; }
        /// <summary>
        /// Method is always GET here, and RequestHeaders is always empty, whereas Android reports
        /// each request's own method and headers.
        /// </summary>
        public string Method => "GET";
        public bool IsForMainFrame { get; }
        public bool IsRedirect { get; }
        public IDictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>();
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
            : this(mimeType, encoding, 200, "OK", null, data) { }

        /// <summary>
        /// Nothing is checked here, whereas Android's constructor throws IllegalArgumentException
        /// when the status code is outside 100 to 299 and 400 to 599, or when the reason phrase is
        /// null or empty.
        /// </summary>
        public WebResourceResponse(string mimeType, string encoding, int statusCode, string reasonPhrase, IDictionary<string, string> responseHeaders, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            ResponseHeaders = responseHeaders;
            Data = data;
        }

        public string MimeType { get; set; }
        public string Encoding { get; set; }
        public int StatusCode { get; private set; }
        public string ReasonPhrase { get; private set; }
        public IDictionary<string, string> ResponseHeaders { get; set; }
        public Stream Data { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) =>
            ShouldInterceptRequest(view, request.Url.ToString());

        [Obsolete]
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) => null;

        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) =>
            ShouldOverrideUrlLoading(view, request.Url.ToString());

        [Obsolete]
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;

        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class ConsoleMessage : Java.Lang.Object
    {
        private readonly string message;
        public ConsoleMessage(string message) { this.message = message; }
        public string Message() => message;
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnConsoleMessage(ConsoleMessage consoleMessage) => false;
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool AllowContentAccess { get; set; } = true;
        public bool AllowFileAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool SaveFormData { get; set; } = true;
    }

    /// <summary>The cookies of the WebViews' own network fetches.</summary>
    public sealed class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();

        internal CookieContainer Cookies { get; private set; } = new CookieContainer();

        public void RemoveAllCookies(IValueCallback callback)
        {
            Cookies = new CookieContainer();
            // The callback gets null at once, whereas Android passes a Boolean telling whether any
            // cookie was removed.
            callback?.OnReceiveValue(null);
        }

        [Obsolete]
        public void RemoveAllCookie() => Cookies = new CookieContainer();

        /// <summary>
        /// Every cookie is dropped here, not just the session cookies as in Android.
        /// </summary>
        [Obsolete]
        public void RemoveSessionCookie() => Cookies = new CookieContainer();

        /// <summary>
        /// Does nothing: the cookies live only in memory for this run, whereas Android's Flush
        /// writes them to persistent storage.
        /// </summary>
        public void Flush() { }
    }

    [Obsolete]
    public sealed class CookieSyncManager : Java.Lang.Object
    {
        private CookieSyncManager() { }
        public static CookieSyncManager CreateInstance(Context context) => new CookieSyncManager();
        public void StartSync() { }
        public void StopSync() { }
        public void Sync() { }
    }

    public class WebView : Android.Widget.AbsoluteLayout
    {
        private WebViewClient client = new WebViewClient();

        public WebView(Context context) : base(context) { }
        public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public WebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { }
        protected WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient WebViewClient => client;
        public string Url { get; private set; }

        public void SetWebViewClient(WebViewClient client) { this.client = client ?? new WebViewClient(); }
        /// <summary>
        /// This and ClearHistory do nothing, since no form data or back and forward history is
        /// kept; Android clears both.
        /// </summary>
        public void ClearFormData() { }
        public void ClearHistory() { }

        public virtual IInputConnection OnCreateInputConnection(EditorInfo outAttrs) => null;

        /// <summary>
        /// No script runs: it is only printed and the callback gets null at once, whereas Android
        /// runs the script and passes its result as a JSON string.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            ActivityThread.Print("js: " + script);
            resultCallback?.OnReceiveValue(null);
        }

        /// <summary>Loads a page: the request goes to the client, or to the network, following redirects.</summary>
        public void LoadUrl(string url)
        {
            Url = url;
            _ = Request(url, true);
        }

        /// <summary>
        /// One request of the page, run on a background thread; its answer is printed when it completes.
        /// A page load (<paramref name="isForMainFrame"/>) lets the client take over each redirect.
        /// </summary>
        public Task Request(string url, bool isForMainFrame = false) => Task.Run(async () =>
        {
            try
            {
                for (var isRedirect = false; ; isRedirect = true)
                {
                    var response = client.ShouldInterceptRequest(this, new WebResourceRequest(url, isForMainFrame, isRedirect));
                    if (response != null)
                    {
                        Print(url, response.StatusCode, response.MimeType, response.Encoding, response.Data);
                        break;
                    }
                    var scheme = Android.Net.Uri.Parse(url).Scheme;
                    if (scheme != "http" && scheme != "https")
                    {
                        ActivityThread.Print($"= net::ERR_UNKNOWN_URL_SCHEME {url}");
                        break;
                    }
                    using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = CookieManager.Instance.Cookies });
                    using var answer = await http.GetAsync(Mapped(url));
                    var location = answer.Headers.Location;
                    if (isForMainFrame && (int)answer.StatusCode / 100 == 3 && location != null)
                    {
                        var next = new System.Uri(new System.Uri(url), location).ToString();
                        ActivityThread.Print($"= {(int)answer.StatusCode} {url} -> {next}");
                        var overridden = new TaskCompletionSource<bool>();
                        ActivityThread.PostToMain(() => overridden.SetResult(client.ShouldOverrideUrlLoading(this, new WebResourceRequest(next, true, true))));
                        if (await overridden.Task)
                            break;
                        Url = url = next;
                        continue;
                    }
                    Print(url, (int)answer.StatusCode, answer.Content.Headers.ContentType?.MediaType, answer.Content.Headers.ContentType?.CharSet, await answer.Content.ReadAsStreamAsync());
                    break;
                }
                if (isForMainFrame)
                    ActivityThread.PostToMain(() => client.OnPageFinished(this, url));
            }
            catch (Exception ex)
            {
                // A network failure is the page's (net::ERR_...); anything else is the app's, printed whole.
                ActivityThread.Print(ex is HttpRequestException ? $"= net::ERR_FAILED {url}: {ex.Message}" : $"= error {url}{System.Environment.NewLine}{ex}");
            }
        });

        /// <summary>
        /// Hosts the run sends elsewhere, as a hosts file would: $ANDROIDHOST_HOSTS holds
        /// "host=http://address:port" pairs, comma separated (stubs/AndroidHost's launch settings give one).
        /// </summary>
        private static readonly Dictionary<string, string> hosts = (System.Environment.GetEnvironmentVariable("ANDROIDHOST_HOSTS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2)).ToDictionary(x => x[0].Trim(), x => x[1].Trim(), StringComparer.OrdinalIgnoreCase);

        private static string Mapped(string url)
        {
            var uri = new System.Uri(url);
            return hosts.TryGetValue(uri.Host, out var to) ? new System.Uri(new System.Uri(to), uri.PathAndQuery).ToString() : url;
        }

        private static void Print(string url, int status, string mimeType, string encoding, Stream data)
        {
            var body = new MemoryStream();
            if (data != null)
                using (data)
                    data.CopyTo(body);
            var text = encoding != null || (mimeType != null && (mimeType.StartsWith("text/") || mimeType.Contains("json") || mimeType.Contains("javascript") || mimeType.Contains("xml")))
                ? System.Text.Encoding.UTF8.GetString(body.ToArray())
                : $"({body.Length} bytes)";
            ActivityThread.Print($"= {status} {mimeType} {url}{System.Environment.NewLine}{text}");
        }
    }
}
