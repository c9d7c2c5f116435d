/*
 * Runs a web app inside a WebView and gives it native Android features through a request
 * dispatcher. OnCreate reads the bundled webapp/index.html and builds the dispatcher from the
 * injected activity delegate, adding NFC, QR-scan and GPS command endpoints. It hands both to a
 * proxy WebView client that routes the page's requests to these handlers. Handlers that need
 * Android UI post work to the UI thread and finish their responses later, through a
 * TaskCompletionSource resolved in OnActivityResult or through the response's Delay and
 * SetComplete calls. Permission, write-settings and activity results are matched to callbacks kept
 * in lists, and lifecycle events are forwarded to the delegate, NFC, Wi-Fi, the network listener
 * and the sync and Bluetooth service bindings.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Nfc;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Webkit;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using AndroidX.Fragment.App;
using Velravo.Sync.Client;
using GarlaVia.Android;
using Gluon;
using IdentityModel;
using Java.IO;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZXing.Mobile;
using Android.Views;
using GarlaVia;
using System.Net.NetworkInformation;

namespace Velravo.WebApp
{
    /// <summary>
    /// Starts with the Splash theme, which OnCreate swaps for MainTheme. AdjustResize lets the soft
    /// keyboard resize the window, so its height reaches the insets listener as a bottom inset.
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/Splash", MainLauncher = true, Icon = "@mipmap/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class MainActivity : FragmentActivity, IOnApplyWindowInsetsListener, IBluetoothServiceConsumer
    {
        /// <summary>
        /// Pending completion for the one add-image request in flight. HandleAddImage cancels any
        /// earlier one before replacing it, so only the latest caller ever receives a picked image.
        /// </summary>
        private TaskCompletionSource<object> tscHandleAddImage;
        /// <summary>
        /// Response that HandleAddImageComplete fills once the picker returns; it belongs to the
        /// same request as tscHandleAddImage.
        /// </summary>
        private DispatchResponse resHandleAddImage;
        /// <summary>
        /// Set as a side effect of CreateTemporaryImageFile and read after a camera capture, which
        /// returns no result intent.
        /// </summary>
        private Java.IO.File cameraOutput;
        private NfcIntegration nfc;
        private CustomWebView webView;
        private ProxyWebViewClient webViewClient;
        /// <summary>
        /// Passed to the activity delegate together with every NFC tag that arrives in OnNewIntent.
        /// </summary>
        private String nfcAction = "";
        private SyncClientHostConnection syncClientHostConnection;
        private IMainActivityDelegate activityDelegate;

        /// <summary>
        /// Every runtime permission request uses this one code. Results reach the callbacks by
        /// permission name, not by code.
        /// </summary>
        private const int RequestPermissionsGrants = 1000;
        /// <summary>
        /// A callback returns true once it has dealt with a result and is then removed. Returning
        /// false keeps it registered for later results.
        /// </summary>
        private readonly List<Func<string, Android.Content.PM.Permission, bool>> permissionGrantedCallbacks =
            new List<Func<string, Android.Content.PM.Permission, bool>>();

        /// <summary>
        /// Fixed codes 1000 to 1002 are kept below the dynamic codes, which start at 2000, so the
        /// two ranges never collide.
        /// </summary>
        private const int RequestImage = 1001;

        private const int RequestWriteSettings = 1002;
        private readonly List<Func<bool, bool>> writeSettingsCallbacks =
            new List<Func<bool, bool>>();

        /// <summary>
        /// Next dynamic request code, handed out and incremented by StartActivityForResult(Intent,
        /// Action).
        /// </summary>
        private int requestCode = 2000;
        private readonly List<Tuple<int, Action<Intent, Result>>> activityResultCallbacks =
            new List<Tuple<int, Action<Intent, Result>>>();
        /// <summary>
        /// Asked before the one-shot callbacks for every code other than the two fixed ones. They
        /// stay registered, and the first one that returns true ends the search.
        /// </summary>
        private readonly List<Func<int, Result, Intent, bool>> persistentActivityResultCallbacks =
            new List<Func<int, Result, Intent, bool>>();

        #region Endpoints
        
        /// <summary>
        /// Serves a stored image for a path of exactly four segments, taking the id from the third.
        /// For example "/a/abc/b" splits into "", "a", "abc", "b", giving id "abc". The files are
        /// the GUID-named copies written by HandleAddImageComplete. If no file or more than one
        /// file matches, the response is left unhandled.
        /// </summary>
        private Task HandleGetImage(DispatchRequest req, DispatchResponse res)
        {
            Android.Util.Log.Debug("WEBAPP", "HandleGetImage(): " + req.Path);

            var components = req.Path.Split('/');
            if (components.Length == 4)
            {
                // The pattern id + ".*" matches the id with any extension, so the caller doesn't
                // need to know the file type.
                var files = Directory.GetFiles(System.IO.Path.Combine(this.FilesDir.AbsolutePath, "images"), components[2] + ".*");
                if (files.Length == 1)
                {
                    using (var thumb = System.IO.File.OpenRead(files[0]))
                        thumb.CopyTo(res.Body);

                    // The MIME type is recovered from the extension that HandleAddImageComplete
                    // chose when it saved the file.
                    res.MimeType = MimeSupport.GetMimeTypeFromExtension(System.IO.Path.GetExtension(files[0]));
                    res.IsHandled = true;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens a gallery-or-camera chooser and returns a task that finishes only when
        /// OnActivityResult passes the outcome to HandleAddImageComplete. This way the dispatcher
        /// waits for the user's choice.
        /// </summary>
        private Task HandleAddImage(DispatchRequest req, DispatchResponse res)
        {
            if (this.tscHandleAddImage != null)
                this.tscHandleAddImage.TrySetCanceled();

            this.tscHandleAddImage = new TaskCompletionSource<object>();
            this.resHandleAddImage = res;

            // Building and launching the intents is posted to the UI thread. The pending task is
            // already stored, so it can be returned at once.
            this.RunOnUiThread(() =>
            {
                // Gallery options
                Intent galleryIntent = new Intent(Intent.ActionPick);
                galleryIntent.SetType("image/*");
                galleryIntent.PutExtra(Intent.ExtraMimeTypes, new[] { "image/jpg", "image/png" });

                // Camera options
                Intent cameraIntent = new Intent(MediaStore.ActionImageCapture);
                // Creating the temporary file here also sets cameraOutput, and the completion
                // handler checks that file if the camera is chosen.
                cameraIntent.PutExtra(MediaStore.ExtraOutput, FileProvider.GetUriForFile(this, "it.velravo.parts.fileprovider", this.CreateTemporaryImageFile()));

                // The gallery pick is the main intent and the camera is added as an extra choice.
                // Either result comes back under RequestImage.
                Intent chooserIntent = Intent.CreateChooser(galleryIntent, null);
                chooserIntent.PutExtra(Intent.ExtraInitialIntents, new[] { cameraIntent });
                StartActivityForResult(chooserIntent, MainActivity.RequestImage);
            });

            return this.tscHandleAddImage.Task;
        }

        /// <summary>
        /// Finds a source path for the chosen image. A gallery pick returns an intent whose content
        /// URI is resolved through the "_data" column. A camera capture returns a null intent and
        /// uses cameraOutput, but only if that file exists and isn't empty. A non-Ok result or no
        /// path cancels the pending task.
        /// </summary>
        private Task HandleAddImageComplete(DispatchResponse res, Result resultCode, Intent intent)
        {
            string path = null;
            if (resultCode == Result.Ok)
            {
                if (intent != null)
                {
                    var cursor = this.ContentResolver.Query(intent.Data, new[] { "_data" }, null, null, null);
                    if (cursor.MoveToFirst())
                        path = cursor.GetString(cursor.GetColumnIndex("_data"));
                }
                else if (this.cameraOutput != null && this.cameraOutput.Exists() && this.cameraOutput.Length() > 0)
                {
                    path = this.cameraOutput.AbsolutePath;
                }
            }

            if (path != null)
            {
                // read and get the size
                BitmapFactory.Options options = new BitmapFactory.Options();
                // Decoding bounds only reads width, height and MIME type without loading pixels.
                // If decoding throws, the options keep their defaults and the file is still
                // copied.
                options.InJustDecodeBounds = true;
                try
                {
                    BitmapFactory.DecodeFile(path, options);
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine("Unexpected exception while decoding image");
                    System.Console.WriteLine(ex);
                }

                string id = Guid.NewGuid().ToString();
                // The saved name is a fresh GUID plus an extension taken from the decoded MIME
                // type, which HandleGetImage later matches with id.*. The images directory is not
                // created here, so it must already exist.
                string idpath = System.IO.Path.Combine(this.FilesDir.AbsolutePath, "images", id + MimeSupport.GetExtensionFromMimeType(options.OutMimeType));
                System.IO.File.Copy(path, idpath);

                // Sends {status:"OK", data:{image:{id,width,height}}}, so the web side can request
                // the image by id through HandleGetImage.
                res.SetBody(JsonConvert.SerializeObject(new { status = "OK", data = new { image = new { id, width = options.OutWidth, height = options.OutHeight } } }));
                res.MimeType = "application/json";
                res.Encoding = "utf-8";
                res.IsHandled = true;

                // The result is set only after the response body is filled, so the waiting
                // dispatcher sees a complete response.
                this.tscHandleAddImage.TrySetResult(null);
            }
            else
                this.tscHandleAddImage.TrySetCanceled();

            return Task.CompletedTask;
        }

        private bool HandleAddImageCopy(DispatchResponse res, string path)
        {
            res.SetBody(JsonConvert.SerializeObject(new { status = "OK", data = new { url = "file://" + path } }));
            res.MimeType = "application/json";
            res.Encoding = "utf-8";
            res.IsHandled = true;
            return true;
        }

        /// <summary>
        /// Creates an empty .jpg in the public DCIM/Parts folder with a timestamp prefix, making
        /// the folder first if needed. CreateTempFile adds its own unique part to the name, so two
        /// calls within the same second still give different files. The file starts empty, which is
        /// why completion requires a length above zero.
        /// </summary>
        private Java.IO.File CreateTemporaryImageFile()
        {
            string imageFileName = "Parts_" + DateTime.Now.ToString("yyyyMMdd-hhmmss");
            Java.IO.File mediaStorageDir = new Java.IO.File(
                Android.OS.Environment.GetExternalStoragePublicDirectory(
                    Android.OS.Environment.DirectoryDcim), "Parts");

            if (!mediaStorageDir.Exists())
                mediaStorageDir.Mkdirs();

            this.cameraOutput = Java.IO.File.CreateTempFile(imageFileName, ".jpg", mediaStorageDir);
            return this.cameraOutput;
        }

        /// <summary>
        /// Reports handled at once with an empty JSON body. The settings screen opens afterwards,
        /// so the response doesn't say whether location was turned on.
        /// </summary>
        private Task HandleGpsEnable(DispatchRequest req, DispatchResponse res)
        {
            RunOnUiThread(() =>
            {
                HandleGpsEnable_Enable();
            });

            res.SetHandled(null, "application/json");
            return Task.CompletedTask;
        }

        private void HandleGpsEnable_Enable()
        {
            // Below Android P (API 28) no screen is opened, but the request still reports handled.
            if (Build.VERSION.SdkInt < BuildVersionCodes.P)
                return;

            StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
        }

        #endregion

        #region NFC
        /// <summary>
        /// Created once in OnCreate. The pause and resume helpers use ?. in case they run before
        /// that.
        /// </summary>
        private void SetupNfc()
        {
            this.nfc = new NfcIntegration(this);
        }

        private void OnNfcPause()
        {
            this.nfc?.OnPause();
        }

        private void OnNfcResume()
        {
            this.nfc?.OnResume();
        }

        /// <summary>
        /// Sets the flag, then posts the resume call to the UI thread and answers without waiting
        /// for it.
        /// </summary>
        private Task HandleNfcEnable(DispatchRequest req, DispatchResponse res)
        {
            this.nfc.Enabled = true;
            RunOnUiThread(OnNfcResume);
            res.SetHandled(null, "application/json");
            return Task.CompletedTask;
        }

        private Task HandleNfcDisable(DispatchRequest req, DispatchResponse res)
        {
            this.nfc.Enabled = false;
            RunOnUiThread(OnNfcPause);
            res.SetHandled(null, "application/json");
            return Task.CompletedTask;
        }
        #endregion

        public MainActivity()
        {
        }

        /// <summary>
        /// True only between OnResume and OnPause; it is set last on resume and cleared first on
        /// pause.
        /// </summary>
        public bool CanUpdateUI { get; set; }

        public AndroidWifiService Wifi { get; private set; }

        /// <summary>
        /// Comes from the application object and is looked up again on each access.
        /// </summary>
        public IServiceProvider ServiceProvider
        {
            get => ((MainApplication)this.Application).ServiceProvider;
        }

        #region Activity Events
        /// <summary>
        /// The order matters. Insets listener, NFC and Wi-Fi are set up first, then the delegate
        /// builds the dispatcher, the index.html asset is read, and the proxy client is attached
        /// before the first LoadUrl. This makes sure every page request goes through the
        /// dispatcher.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.SetTheme(Resource.Style.MainTheme);
            this.SetContentView(Resource.Layout.activity_main);

            ViewCompat.SetOnApplyWindowInsetsListener(this.FindViewById(Resource.Id.whole_layout), this);

            SetupNfc();
            this.Wifi = new AndroidWifiService(this);

            // Initialize returns a builder. The native command endpoints are added to it before
            // Build produces the dispatcher.
            this.activityDelegate = this.ServiceProvider.GetRequiredService<IMainActivityDelegate>();
            var dispatcher = this.activityDelegate.Initialize(this)
                .AddHandler("/_command/v1/nfc/enable", this.HandleNfcEnable)
                .AddHandler("/_command/v1/nfc/disable", this.HandleNfcDisable)
                .AddHandler("/_command/v1/qrcode/scan", this.HandleQRCodeScan)
                .AddHandler("/_command/v1/gps/enable", this.HandleGpsEnable)
                .Build();

            string homepage = "";

            // Lists the webapp asset folder, picks index.html and reads it fully into the string
            // given to the proxy client.
            using (var stream = this.Assets.Open("webapp/" + Assets.List("webapp")
                .Where(filename => filename == "index.html")
                .SingleOrDefault()))
            using (var reader = new StreamReader(stream))
                homepage = reader.ReadToEnd();

            this.webViewClient = new ProxyWebViewClient(this, dispatcher, homepage);
            // Runs when the proxy client reports the web app loaded. It removes the loading screen
            // and, if a status bar height was measured, pushes it to the web store once.
            this.webViewClient.AppLoaded += (object sender, EventArgs args) =>
            {
                // The value is -1 until the first insets arrive and is reset to 0 after being
                // sent, so both cases are skipped and later loads don't send it again.
                if (this.statusBarHeight > 0)
                {
                    this.webView.EvaluateJavascript($"window.storeCommit('setStatusBarHeight', {this.statusBarHeight})", null);
                    this.statusBarHeight = 0;
                }

                View loadingScreen = FindViewById(Resource.Id.loading_screen);
                if (loadingScreen != null)
                {
                    loadingScreen.Visibility = ViewStates.Gone;
                    (loadingScreen.Parent as ViewGroup)?.RemoveView(loadingScreen);
                }
            };
            this.webView = this.FindViewById<CustomWebView>(Resource.Id.webview);
            // File and content access and JavaScript are enabled. Form data is neither saved nor
            // kept, and it is cleared together with history before the first load.
            this.webView.Settings.AllowContentAccess = true;
            this.webView.Settings.AllowFileAccess = true;
            this.webView.Settings.AllowFileAccessFromFileURLs = true;
            this.webView.Settings.JavaScriptEnabled = true;
            this.webView.Settings.SaveFormData = false;
            this.webView.ClearFormData();
            this.webView.ClearHistory();
            this.webView.SetWebViewClient(this.webViewClient);
            // The delegate supplies the start URL. The client set above must already be in place
            // for this request to reach the dispatcher.
            this.webView.LoadUrl(this.activityDelegate.HomepageUrl().ToString());
            this.activityDelegate.OnCreate();

            // Sends an explicit broadcast to the startup receiver each time the activity is
            // created.
            Intent intent = new Intent(this, typeof(AndroidStartupBroadcastReceiver));
            this.SendBroadcast(intent);
        }

        /// <summary>
        /// At the web app's root, Back closes the activity. Otherwise the web app handles it
        /// through window.navigateBack().
        /// </summary>
        public override void OnBackPressed()
        {
            if (this.webViewClient.IsRoot)
                Finish();
            else
                this.webView.EvaluateJavascript("window.navigateBack()", null);

        }

        /// <summary>
        /// NFC tags that arrive as new intents are passed to the delegate together with nfcAction.
        /// Intents without a tag are ignored.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Tag tag = (Tag)intent.GetParcelableExtra(NfcAdapter.ExtraTag);
            if (tag != null)
                this.activityDelegate.ExecuteNfcAction(tag, this.nfcAction);
        }

        /// <summary>
        /// The connection object is created once and reused across restarts. The sync host is bound
        /// with AutoCreate on every start, and the state subscription added here is removed in
        /// OnStop.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            Android.Util.Log.Debug("WEBAPP", "MainActivity.OnStart()");
            if (this.syncClientHostConnection == null)
            this.syncClientHostConnection = new SyncClientHostConnection(this);

            var syncClientIntent = new Intent(this, typeof(SyncClientHost));
            this.BindService(syncClientIntent, syncClientHostConnection, Bind.AutoCreate);
            syncClientHostConnection.SyncClientStateChanged += this.OnSyncClientStateChanged;
            this.activityDelegate.OnStart();
        }

        /// <summary>
        /// The delegate is notified first. Then the subscription is removed and a null state is
        /// pushed, so the web side sees the sync client as gone, and finally the service is
        /// unbound.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            Android.Util.Log.Debug("WEBAPP", "MainActivity.OnStop()");
            this.activityDelegate.OnStop();

            this.syncClientHostConnection.SyncClientStateChanged -= this.OnSyncClientStateChanged;
            this.OnSyncClientStateChanged(null, null);
            if (this.syncClientHostConnection != null)
                this.UnbindService(syncClientHostConnection);
        }

        /// <summary>
        /// Passes the state to the platform service. A null state comes from OnStop.
        /// </summary>
        private void OnSyncClientStateChanged(object sender, SyncClientState state)
        {
            var pls = this.ServiceProvider.GetRequiredService<IPlatformService>();
            pls.PushSyncClientState(state);
        }

        /// <summary>
        /// CanUpdateUI is cleared before anything else, so nothing updates the UI while the Wi-Fi,
        /// NFC, delegate and network listener pause. The cast requires the registered
        /// INetworkService to be an AndroidNetworkService.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            this.CanUpdateUI = false;
            Android.Util.Log.Debug("WEBAPP", "MainActivity.OnPause()");
            this.Wifi?.Pause();

            this.OnNfcPause();

            this.activityDelegate.OnPause();
            ((AndroidNetworkService)this.ServiceProvider.GetRequiredService<INetworkService>()).UnregisterListener();
        }

        /// <summary>
        /// Works in roughly the reverse order of OnPause, setting CanUpdateUI last. The network
        /// listener registered here is the one unregistered in OnPause.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            Android.Util.Log.Debug("WEBAPP", "MainActivity.OnResume()");
            this.activityDelegate.OnResume();

            this.OnNfcResume();

            this.Wifi?.Resume();

            this.CanUpdateUI = true;
            ((AndroidNetworkService)this.ServiceProvider.GetRequiredService<INetworkService>()).RegisterListener();
        }
        #endregion

        /// <summary>
        /// The Bluetooth handler sees every result first. Then each permission and its grant result
        /// are offered to a snapshot of the callbacks, which allows removing entries during the
        /// loop. Request codes are not checked here.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            this.OnRequestPermissionsResultForBluetooth(requestCode, permissions, grantResults);

            for (int i = 0; i < permissions.Length; i++)
            {
                Android.Util.Log.Debug("WEBAPP", $"MainActivity.OnRequestPermissionsResult(): {permissions[i]} = {grantResults[i]}");

                foreach (var callback in this.permissionGrantedCallbacks.ToArray())
                {
                    if (callback(permissions[i], grantResults[i]))
                        this.permissionGrantedCallbacks.Remove(callback);
                }
            }
        }

        /// <summary>
        /// If the permission is already granted, the callback runs at once and is never stored.
        /// Otherwise it is queued and a request is made with the shared permission code.
        /// </summary>
        public void CheckPermission(string permissionName, Func<string, Android.Content.PM.Permission, bool> permissionGrantedCallback)
        {
            if (permissionName == null)
                throw new ArgumentNullException(nameof(permissionName));

            if (permissionGrantedCallback == null)
                throw new ArgumentNullException(nameof(permissionGrantedCallback));

            if (ContextCompat.CheckSelfPermission(this, permissionName) != Android.Content.PM.Permission.Granted)
            {
                if (AndroidX.Core.App.ActivityCompat.ShouldShowRequestPermissionRationale(this, permissionName))
                {
                    this.permissionGrantedCallbacks.Add(permissionGrantedCallback);
                    AndroidX.Core.App.ActivityCompat.RequestPermissions(this, new string[] { permissionName }, MainActivity.RequestPermissionsGrants);
                }
                else
                {
                    this.permissionGrantedCallbacks.Add(permissionGrantedCallback);
                    AndroidX.Core.App.ActivityCompat.RequestPermissions(this, new string[] { permissionName }, MainActivity.RequestPermissionsGrants);
                }
            }
            else
                permissionGrantedCallback.Invoke(permissionName, Android.Content.PM.Permission.Granted);
        }

        /// <summary>
        /// If the app may already change system settings, the callback gets true at once. Otherwise
        /// it is queued and the settings screen is opened. On return the outcome comes from
        /// CanWrite, not from the result code.
        /// </summary>
        public void CheckWriteSettings(Func<bool, bool> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            if (Settings.System.CanWrite(this))
                callback(true);
            else
            {
                this.writeSettingsCallbacks.Add(callback);
                var intent = new Intent(Settings.ActionManageWriteSettings);
                StartActivityForResult(intent, MainActivity.RequestWriteSettings);
            }
        }

        /// <summary>
        /// Gives each launch a new code, for example 2000 for the first call and 2001 for the next.
        /// The callback runs once in OnActivityResult and is then removed.
        /// </summary>
        public void StartActivityForResult(Intent intent, Action<Intent, Result> callback)
        {
            int requestCode = this.requestCode++;
            this.activityResultCallbacks.Add(Tuple.Create(requestCode, callback));
            this.StartActivityForResult(intent, requestCode);
        }

        /// <summary>
        /// These callbacks are never removed and see every result that doesn't use a fixed code.
        /// </summary>
        public void AddOnActivityResultCallback(Func<int, Result, Intent, bool> callback)
        {
            this.persistentActivityResultCallbacks.Add(callback);
        }

        /// <summary>
        /// Routes by request code: image results to the add-image completion, write-settings
        /// results to their queued callbacks, and all other codes to the persistent callbacks and
        /// then the one-shot callbacks.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == MainActivity.RequestImage)
                await this.HandleAddImageComplete(this.resHandleAddImage, resultCode, data);
            else if (requestCode == MainActivity.RequestWriteSettings)
            {
                var result = Settings.System.CanWrite(this);
                // Each queued callback is told whether writing is now allowed. Those returning
                // true are removed, and the rest wait for a later result.
                foreach (var callback in this.writeSettingsCallbacks.ToArray())
                {
                    if (callback(result))
                        this.writeSettingsCallbacks.Remove(callback);
                }
            }
            else
            {
                bool handled = false;
                // The first persistent callback that returns true handles the result. A one-shot
                // callback waiting for the same code then stays in the list.
                foreach (var callback in this.persistentActivityResultCallbacks)
                {
                    handled = callback.Invoke(requestCode, resultCode, data);
                    if (handled)
                        break;
                }

                if (!handled)
                {
                    // Codes are unique because the counter only increases, so at most one entry
                    // matches.
                    var req = this.activityResultCallbacks.SingleOrDefault(x => x.Item1 == requestCode);
                    if (req != null)
                    {
                        // An exception from the callback is logged and not rethrown, and the entry
                        // is removed either way.
                        try { req.Item2.Invoke(data, resultCode); }
                        catch (Exception ex) { Android.Util.Log.Warn("WEBAPP", "MainActivity.OnActivityResult(): exception while calling callback: " + ex); }
                        this.activityResultCallbacks.Remove(req);
                    }
                }
            }
        }

        /// <summary>
        /// Sets or clears the window's keep-screen-on flag.
        /// </summary>
        public void SetKeepScreenOn(bool keepScreenOn)
        {
            if (keepScreenOn)
                Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            else
                Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }

        /// <summary>
        /// Returns true whenever the WebView exists. The script runs later on the UI thread and its
        /// result is discarded, so true doesn't mean the script succeeded.
        /// </summary>
        public bool EvaluateJavascript(string command)
        {
            if (this.webView != null)
            {
                this.RunOnUiThread(() =>
                {
                    this.webView.EvaluateJavascript(command, null);
                });

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Status bar height in dp. It is -1 until measured and 0 after AppLoaded has sent it, so
        /// it is measured only once.
        /// </summary>
        private int statusBarHeight = -1;
        /// <summary>
        /// For the FrameLayout root, the system insets are consumed and only the bottom inset is
        /// applied as padding. The top inset is converted from pixels to dp with rounding: 63 px at
        /// density 2.625 gives 24 + 0.5, which becomes 24.
        /// </summary>
        WindowInsetsCompat IOnApplyWindowInsetsListener.OnApplyWindowInsets(View v, WindowInsetsCompat insets)
        {
            WindowInsetsCompat res = insets;

            if (v is Android.Widget.FrameLayout fl)
            {
                res = insets.ReplaceSystemWindowInsets(
                    0,
                    0,
                    0,
                    0);

                fl.SetPadding(0, 0,
                    0, insets.SystemWindowInsetBottom);
            }

            if (statusBarHeight == -1)
            {
                this.statusBarHeight = (int)(insets.SystemWindowInsetTop / this.Resources.DisplayMetrics.Density + 0.5F);
            }

            return res;
        }

        /// <summary>
        /// The scanner library is set up lazily, once per activity, on the UI thread before its
        /// first scan.
        /// </summary>
        private bool qrcodeScannerInitialized = false;

        /// <summary>
        /// Delay keeps the response open after this method returns. SetComplete is called after a
        /// scan, a cancelled scan or an exception, so the caller always gets an answer.
        /// </summary>
        private Task HandleQRCodeScan(DispatchRequest req, DispatchResponse res)
        {
            res.Delay();

            this.RunOnUiThread(async () =>
            {
                try
                {
                    // Android needs initializing
                    if (!qrcodeScannerInitialized)
                    {
                        qrcodeScannerInitialized = true;
                        MobileBarcodeScanner.Initialize(Application);
                    }

                    var scanner = new MobileBarcodeScanner();
                    var result = await scanner.Scan();

                    // A null result, such as a cancelled scan, is reported as an error.
                    if (result != null)
                        res.SetHandled(ApiResponse.Ok(new { scan = new { result?.Text, result?.BarcodeFormat } }));
                    else
                        res.SetHandled(ApiResponse.Error(null));
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Unexpected error while scanning qr code: " + ex);
                    res.SetHandled(ApiResponse.Error(null));
                }

                res.SetComplete();
            });

            return Task.CompletedTask;
        }


        #region Bluetooth stuff

        private BluetoothServiceConnection bluetoothServiceConnection;
        private GarlaVia.Mobile.IBluetoothService bluetoothService;
        private TaskCompletionSource<GarlaVia.Mobile.IBluetoothService> bluetoothServiceCompletionSource;
        private readonly object bluetoothServiceLock = new object();

        /// <summary>
        /// Returns the cached service only when no bind or permission request is pending. Otherwise
        /// callers share one pending task, and the first caller to find none creates it and binds.
        /// A denied permission or a disconnect makes the task fail or cancel, and the catch turns
        /// that into null.
        /// </summary>
        public async Task<GarlaVia.Mobile.IBluetoothService> GetBluetoothService()
        {
            try
            {
                TaskCompletionSource<GarlaVia.Mobile.IBluetoothService> pending;
                // The BLE loop asks from its own thread while the main thread does: one bind, one receiver.
                lock (bluetoothServiceLock)
                {
                    pending = this.bluetoothServiceCompletionSource;
                    if (this.bluetoothService != null && pending == null)
                        return this.bluetoothService;

                    if (pending == null)
                    {
                        pending = this.bluetoothServiceCompletionSource = new TaskCompletionSource<GarlaVia.Mobile.IBluetoothService>();
                        if (bluetoothServiceConnection == null)
                            this.bluetoothServiceConnection = new BluetoothServiceConnection(this);

                        BindService(new Intent(this, typeof(BluetoothService)), this.bluetoothServiceConnection, Bind.AutoCreate);
                    }
                }

                return await pending.Task;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing when nothing is pending. Otherwise the binder decides: true completes the
        /// pending task with the service, false fails it with a permission error, and null leaves
        /// it waiting.
        /// </summary>
        private bool OnRequestPermissionsResultForBluetooth(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            if (this.bluetoothServiceCompletionSource == null)
                return true;

            bool? res = ((BluetoothServiceBinder)this.bluetoothService).OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (res == true)
            {
                this.bluetoothServiceCompletionSource.SetResult(this.bluetoothService);
                this.bluetoothServiceCompletionSource = null;
                return true;
            }
            else if (res == false)
            {
                this.bluetoothServiceCompletionSource.SetException(new InvalidOperationException("Permission denied by user"));
                this.bluetoothServiceCompletionSource = null;
                return false;
            }

            return false;
        }

        Activity IBluetoothServiceConsumer.Activity => this;
        /// <summary>
        /// If the binder's Initialize returns true, waiters get the service now. Otherwise they
        /// stay pending until the permission result settles them.
        /// </summary>
        void IBluetoothServiceConsumer.OnServiceConnected(GarlaVia.Mobile.IBluetoothService service)
        {
            this.bluetoothService = service;
            if (((BluetoothServiceBinder)service).Initialize(this))
            {
                this.bluetoothServiceCompletionSource?.SetResult(service);
                this.bluetoothServiceCompletionSource = null;
            }
        }

        /// <summary>
        /// Clears the service and cancels any waiters, which GetBluetoothService then returns as
        /// null.
        /// </summary>
        void IBluetoothServiceConsumer.OnServiceDisconnected()
        {
            this.bluetoothService = null;
            this.bluetoothServiceCompletionSource?.TrySetCanceled();
            this.bluetoothServiceCompletionSource = null;
        }
        #endregion
    }
}
