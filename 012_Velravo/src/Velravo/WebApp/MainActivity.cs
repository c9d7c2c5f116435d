/*
 * Hosts the web app in a WebView and bridges it to Android. On create it builds a request
 * dispatcher from the injected IMainActivityDelegate plus its own NFC commands, reads the packaged
 * index.html, and loads a localhost URL through a ProxyWebViewClient given both. Native state
 * reaches the page by evaluating window.storeCommit and window.storeAction calls. Lifecycle events
 * go to the delegate, the NFC integration and a bound SyncClientHost service. Permission,
 * write-settings and activity-result requests are matched back to their callers through callback
 * lists that the result overrides walk and prune.
 */
using System.Net.NetworkInformation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Nfc;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Webkit;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.View.Menu;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using Velravo.WebApp.Model;
using GarlaVia;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using static Velravo.WebApp.DispatchResponseExtensions;
using static Velravo.WebApp.IMainActivityDelegate;
using JsonSupport = GarlaVia.JsonSupport;

namespace Velravo.WebApp {
  [Activity(Label = "@string/app_name", Theme = "@style/Splash", MainLauncher = true, Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize | SoftInput.StateHidden)]
  public class MainActivity : AndroidX.Fragment.App.FragmentActivity, IOnApplyWindowInsetsListener {
    /// <summary>
    /// Fixed request codes; OnActivityResult branches on the image and write-settings codes.
    /// </summary>
    private const int RequestPermissionsGrants = 1000;
    private const int RequestImage = 1001;
    private const int RequestWriteSettings = 1002;
    /// <summary>
    /// A callback returning true is removed; one returning false waits for further results.
    /// </summary>
    private readonly List<Func<string, Permission, bool>> permissionGrantedCallbacks = new List<Func<string, Permission, bool>>();
    /// <summary>
    /// Counter for generated request codes; starting at 2000 keeps them apart from the fixed 1000
    /// to 1002.
    /// </summary>
    private int RequestCode = 2000;
    private readonly List<Func<bool, bool>> writeSettingsCallbacks = new List<Func<bool, bool>>();
    /// <summary>
    /// One-shot result callbacks keyed by request code, removed after their single call.
    /// </summary>
    private readonly List<Tuple<int, Action<Intent?, Result>>> activityResultCallbacks = new List<Tuple<int, Action<Intent?, Result>>>();
    /// <summary>
    /// Consulted before the one-shot list and never removed.
    /// </summary>
    private readonly List<Func<int, Result, Intent?, bool>> persistentActivityResultCallbacks = new List<Func<int, Result, Intent?, bool>>();
    /// <summary>
    /// The pending image request, whose task and response are completed from OnActivityResult.
    /// </summary>
    private TaskCompletionSource<object?>? tscHandleAddImage;
    private DispatchResponse? resHandleAddImage;
    private Java.IO.File? cameraOutput;
    /// <summary>
    /// -1 means not yet measured; OnApplyWindowInsets fills them in dp, and AppLoaded zeroes them
    /// once sent.
    /// </summary>
    private int safeAreaTop = -1;
    private int safeAreaBottom = -1;
    private NfcIntegration? nfc;
    private CustomWebView? webView;
    private ProxyWebViewClient? webViewClient;
    private SyncClientHostConnection? syncClientHostConnection;
    private IMainActivityDelegate? activityDelegate;

    #region Handler Utilities

    private Task HandleGetImage(DispatchRequest req, DispatchResponse res) {
      Android.Util.Log.Debug("WEBAPP", $"HandleGetImage(): {req.Path}");
      // A path such as "/x/abc/y" splits into "", "x", "abc", "y", so the id is the third segment
      // and files named "abc.*" are searched.
      var segments = req.Path.Split('/');
      if (segments.Length == 4) {
        var files = Directory.GetFiles(System.IO.Path.Combine(FilesDir!.AbsolutePath, "images"), $"{segments[2]}.*");
        // Only a single match is served; none or several leave the response unhandled.
        if (files.Length == 1) {
          using (var file = System.IO.File.OpenRead(files[0]))
            file.CopyTo(res.Body);
          res.MimeType = MimeSupport.GetMimeTypeFromExtension(System.IO.Path.GetExtension(files[0]));
          res.IsHandled = true;
        }
      }
      return Task.CompletedTask;
    }

    private Task HandleAddImage(DispatchRequest req, DispatchResponse res) {
      // A newer request cancels the previous one, so only one picker result is awaited at a time.
      tscHandleAddImage?.TrySetCanceled();
      tscHandleAddImage = new TaskCompletionSource<object?>();
      resHandleAddImage = res;
      // The chooser is started on the UI thread; the returned task finishes only when
      // HandleAddImageComplete settles it.
      RunOnUiThread(() => {
        var galleryIntent = new Intent(Intent.ActionPick);
        galleryIntent.SetType("image/*");
        galleryIntent.PutExtra(Intent.ExtraMimeTypes, new [] { "image/jpg", "image/png" });
        var cameraIntent = new Intent(MediaStore.ActionImageCapture);
        // Creating the file also records it in cameraOutput, the file the camera writes into.
        cameraIntent.PutExtra(MediaStore.ExtraOutput, FileProvider.GetUriForFile(this, "it.velravo.parts.fileprovider", CreateTemporaryImageFile()));
        var chooser = Intent.CreateChooser(galleryIntent, null);
        chooser.PutExtra(Intent.ExtraInitialIntents, new IParcelable[] { cameraIntent });
        StartActivityForResult(chooser, RequestImage);

      });
      return tscHandleAddImage.Task;
    }

    private Task HandleAddImageComplete(DispatchResponse res, Result resultCode, Intent? intent) {
      string? path = null;
      // A gallery pick returns an intent; without one, the camera file is used only when it holds
      // data.
      if (resultCode == Result.Ok) { // Received image from gallery
        if (intent != null) {
          // Resolves the picked content URI to a file path through the media Data column.
          var cursor = ContentResolver!.Query(intent.Data!, new string[] { MediaStore.MediaColumns.InterfaceConsts.Data }, null, null, null);
          if (cursor.MoveToFirst())
            path = cursor.GetString(cursor.GetColumnIndex(MediaStore.MediaColumns.InterfaceConsts.Data));
        }
        else if (cameraOutput != null && cameraOutput.Exists() && cameraOutput.Length() > 0) { // Received image from camera
          path = cameraOutput.AbsolutePath;
        }
      }
      if (path != null) { // If path != null then either from camera or gallery
        var options = new BitmapFactory.Options();
        // Decodes only bounds and MIME type, without loading the bitmap, to report width and
        // height and to pick the extension.
        options.InJustDecodeBounds = true;
        try { 
          BitmapFactory.DecodeFile(path, options);
        }
        catch(Exception ex) {
          Console.WriteLine("Unexpected exception while decoding image");
          Console.WriteLine(ex);
        }
        // The copy lands in the images folder under a fresh GUID, the folder and naming
        // HandleGetImage searches, and the GUID is returned as Name.
        var id = Guid.NewGuid().ToString();
        var filename = System.IO.Path.Combine(FilesDir!.AbsolutePath, "images", $"{id}{MimeSupport.GetExtensionFromMimeType(options.OutMimeType)}");
        System.IO.File.Copy(path, filename);
        res.SetBody(JsonConvert.SerializeObject(new { Status = "OK", Response = new { Name = id, options.OutWidth, options.OutHeight } }));
        res.MimeType = "application/json";
        res.Encoding = "utf-8";
        res.IsHandled = true;
        tscHandleAddImage!.TrySetResult(null);
      }
      else {
        // No usable path, as with a cancelled chooser, cancels the waiting request.
        tscHandleAddImage!.TrySetCanceled();
      }
      return Task.CompletedTask;
    }

    private bool HandleAddImageCopy(DispatchResponse res, string path) {
      res.SetBody(JsonConvert.SerializeObject(new { Status = "OK", Response = $"file://{path}" }));
      res.MimeType = "application/json";
      res.Encoding = "utf-8";
      res.IsHandled = true;
      return true;
    }

    private Java.IO.File? CreateTemporaryImageFile() {
      // CreateTempFile adds its own unique part to this timestamp prefix; the file goes into a
      // Parts folder under the public DCIM directory.
      var imageFileName = "Parts_" + DateTime.Now.ToString("yyyyMMdd-hhmmss");
      var storageDir = new Java.IO.File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDcim), "Parts");
      if (!storageDir.Exists())
        storageDir.Mkdirs();
      cameraOutput = Java.IO.File.CreateTempFile(imageFileName, ".jpg", storageDir);
      return cameraOutput;
    }

    private Task HandleGpsEnable(DispatchRequest req, DispatchResponse res) {
      RunOnUiThread(() => HandleGpsEnable_Enable());
      // Marked handled at once; the response does not wait for the settings screen.
      res.SetHandled(mimeType: "application/json", encoding: "utf-8");
      return Task.CompletedTask;
    }

    private void HandleGpsEnable_Enable() {
      // Below API 28 no settings screen opens.
      if (Build.VERSION.SdkInt < BuildVersionCodes.P)
        return;
      StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
    }

    private void SetupNfc() {
      nfc = new NfcIntegration(this);
    }

    private void OnNfcPause() {
      nfc?.OnPause();
    }

    private void OnNfcResume() {
      if (nfc != null) {
        nfc.OnResume();
        CheckNfcEnabled();
      }
    }

    private Task HandleNfcEnable(DispatchRequest req, DispatchResponse res) {
      // Enabled is set before the resume runs on the UI thread, which then reports the system NFC
      // state to the page.
      nfc!.Enabled = true;
      RunOnUiThread(OnNfcResume);
      res.SetHandled(mimeType: "application/json", encoding: "utf-8");
      return Task.CompletedTask;
    }

    private Task HandleNfcDisable(DispatchRequest req, DispatchResponse res) {
      // Switched off before Enabled is cleared: OnPause does nothing once it is.
      RunOnUiThread(() => { OnNfcPause(); nfc!.Enabled = false; });
      res.SetHandled(mimeType: "application/json", encoding: "utf-8");
      return Task.CompletedTask;
    }

    private void CheckNfcEnabled() {
      // False is sent only when NFC hardware exists but is switched off; a device without NFC
      // reports true.
      if (nfc!.IsNfcAvailable && !nfc.IsNfcEnabled) 
        webView!.EvaluateJavascript("window.storeCommit('setNfcEnabled', false)", null);
      else
        webView!.EvaluateJavascript("window.storeCommit('setNfcEnabled', true)", null);
    }
    #endregion

    #region IMainActivity

    public bool NfcEnabled => nfc!.Enabled;
    public bool CanUpdateUI { get; set; }
    public IServiceProvider ServiceProvider => ((MainApplication)Application).ServiceProvider;

    #endregion
    #region Overrides

    protected override void OnCreate(Bundle? savedInstanceState) {
      base.OnCreate(savedInstanceState);
      // Switches from the launch splash theme to the app theme before the layout is inflated.
      SetTheme(Appendix.Resource.Style.AppTheme);
      SetContentView(Appendix.Resource.Layout.activity_main);

      var rootView = this.FindViewById(Appendix.Resource.Id.container);
      ViewCompat.SetOnApplyWindowInsetsListener(rootView, this);
      // From API 29 content is drawn behind the system bars, which the measured safe area then
      // accounts for.
      if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
        WindowCompat.SetDecorFitsSystemWindows(Window!, false);
      SetupNfc();

      activityDelegate = ServiceProvider.GetRequiredService<IMainActivityDelegate>();
      // The delegate's handlers and the two NFC commands go into one dispatcher used by the web
      // view client.
      var dispatcher = activityDelegate
        .Initialize(this)
        .AddHandler("/_command/v1/nfc/enable", HandleNfcEnable)
        .AddHandler("/_command/v1/nfc/disable", HandleNfcDisable)
      .Build();

      string index = "";
      // Without an index.html the name is null and the path becomes "webapp/".
      using (var stream = Assets!.Open($"webapp/{Assets.List("webapp")!.Where(filename => filename == "index.html").SingleOrDefault()}"))
      using (var reader = new StreamReader(stream))
        index = reader.ReadToEnd();

      webViewClient = new ProxyWebViewClient(this, dispatcher, index);
      // Safe area, NFC state and the resume check are sent only while a measured value is above
      // zero; zeroing afterwards keeps later loads from resending them.
      webViewClient.AppLoaded += delegate (object? sender, EventArgs args) {
        if (safeAreaTop > 0 || safeAreaBottom > 0) {
          var semfit = JsonSupport.Serialize(new { safeAreaTop, safeAreaBottom });
          webView!.EvaluateJavascript("window.storeCommit('setSafeArea', " + semfit + ")", null);
          CheckNfcEnabled();
          webView!.EvaluateJavascript("window.storeCommit('setDoResumeCheck', true)", null);
          safeAreaTop = safeAreaBottom = 0;
        }

        var splashScreen = this.FindViewById(Appendix.Resource.Id.splash_screen);
        if (splashScreen != null) {
          splashScreen.Visibility = ViewStates.Gone;
          (splashScreen.Parent as ViewGroup)?.RemoveView(splashScreen);
        }
      };
      webView = this.FindViewById<CustomWebView>(Appendix.Resource.Id.webview)!;
      webView!.Settings.AllowContentAccess = true;
      webView!.Settings.AllowFileAccess = true;
      webView!.Settings.AllowFileAccessFromFileURLs = true;
      webView!.Settings.JavaScriptEnabled = true;
      webView!.Settings.SaveFormData = false;
      webView!.ClearFormData();
      webView!.ClearHistory();
      webView!.SetWebViewClient(webViewClient);
      // The localhost address is answered by the proxy client; on API 33 the query reads
      // platformVersion=33.
      webView!.LoadUrl("http://localhost/?platform=android&platformVersion=" + (int)Build.VERSION.SdkInt);
      activityDelegate.OnCreate();
    }

    public override void OnBackPressed() {
      // At the page's root Back closes the activity; elsewhere the page handles its own back
      // navigation.
      if (webViewClient!.IsRoot) {
        Finish();
      }
      else {
        webView!.EvaluateJavascript("window.navigateBack()", null);
      }
    }

    protected override void OnNewIntent(Intent? intent) {
      base.OnNewIntent(intent);
      // Tags arrive through new intents; a failing NFC action is logged instead of escaping the
      // activity.
      if (intent!.GetParcelableExtra(NfcAdapter.ExtraTag) is Tag tag) {
        try {
          activityDelegate!.ExecuteNfcAction(tag);
        }
        catch(Exception ex) {
          Android.Util.Log.Error("WEBAPP", ex.Message);
        }
      }
    }

    protected override void OnStart() {
      base.OnStart();
      Android.Util.Log.Debug("WEBAPP", "MainActivity.OnStart()");
      // The page gets an empty platform state marked not synched before the sync service is bound;
      // OnStop unbinds it.
      SendPlatformState(null, false);
      if (syncClientHostConnection == null) {
        syncClientHostConnection = new SyncClientHostConnection(this);
      }
      var intent = new Intent(this, typeof(SyncClientHost));
      BindService(intent, syncClientHostConnection, Bind.AutoCreate);
      activityDelegate!.OnStart();
    }

    protected override void OnStop() {
      base.OnStop();
      Android.Util.Log.Debug("WEBAPP", "MainActivity.OnStop()");
      activityDelegate!.OnStop();
      if (syncClientHostConnection != null) {
        UnbindService(syncClientHostConnection);
      }
    }

    protected override void OnPause() {
      base.OnPause();
      CanUpdateUI = false;
      Android.Util.Log.Debug("WEBAPP", "MainActivity.OnPause()");
      OnNfcPause();
      activityDelegate!.OnPause();
    }

    protected override void OnResume() {
      base.OnResume();
      Android.Util.Log.Debug("WEBAPP", "MainActivity.OnResume()");
      activityDelegate!.OnResume();
      CheckPermissions(); 
      OnNfcResume();
      // The page is asked to rerun its resume checks, and only then is CanUpdateUI set.
      webView!.EvaluateJavascript("window.storeCommit('setDoResumeCheck', true)", null);
      CanUpdateUI = true;
    }

    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) {
      for (var i = 0; i < permissions.Length; i++) {
        Android.Util.Log.Debug("WEBAPP", $"MainActivity.OnRequestPermissionsResult(): {permissions[i]} = {grantResults[i]}");
        // Copied first so callbacks can be removed while walking; each permission in the result is
        // offered to every pending callback.
        foreach (var callback in permissionGrantedCallbacks.ToArray())
          if (callback(permissions[i], grantResults[i])) {
            permissionGrantedCallbacks.Remove(callback);
          }
      }
    }

    public void CheckPermission(string permissionName, Func<string, Permission, bool> permissionGrantedCallback) {
      if (permissionName == null)
        throw new ArgumentNullException(nameof(permissionName));
      if (permissionGrantedCallback == null)
        throw new ArgumentNullException(nameof(permissionGrantedCallback));
      // When not granted, the callback is queued and the system dialog requested, with
      // OnRequestPermissionsResult delivering the answer; a granted permission calls back at once
      // and is never queued.
      if (ContextCompat.CheckSelfPermission(this, permissionName) != Permission.Granted) {
        if (ActivityCompat.ShouldShowRequestPermissionRationale(this, permissionName)) {
          permissionGrantedCallbacks.Add(permissionGrantedCallback);
          ActivityCompat.RequestPermissions(this, new string[] { permissionName }, RequestPermissionsGrants);
        }
        else {
          permissionGrantedCallbacks.Add(permissionGrantedCallback);
          ActivityCompat.RequestPermissions(this, new string[] { permissionName }, RequestPermissionsGrants);
        }
      }
      else {
        permissionGrantedCallback(permissionName, Permission.Granted);
      }
    }

    private bool CheckPermissions() {
      return true;
    }

    public void CheckWriteSettings(Func<bool, bool> callback) {
      if (callback == null)
        throw new ArgumentNullException(nameof(callback));
      // Granted calls back at once; otherwise the settings screen opens and OnActivityResult calls
      // back.
      if (Settings.System.CanWrite(this)) {
        callback(true);
      }
      else {
        writeSettingsCallbacks.Add(callback);
        var intent = new Intent(Settings.ActionManageWriteSettings);
        StartActivityForResult(intent, RequestWriteSettings);
      }
    }

    public void StartActivityForResult(Intent intent, Action<Intent?, Result> callback) {
      // The first call gets 2000, the next 2001, so each pending callback has its own code.
      int requestCode = RequestCode++;
      activityResultCallbacks.Add(Tuple.Create(requestCode, callback));
      StartActivityForResult(intent, requestCode);
    }

    public void AddOnActivityResultCallback(Func<int, Result, Intent?, bool> callback) {
      persistentActivityResultCallbacks.Add(callback);
    }

    protected override async void OnActivityResult(int requestCode, Result resultCode, Intent? data) {
      base.OnActivityResult(requestCode, resultCode, data);

      // Image and write-settings codes are handled here; any other code goes to persistent
      // callbacks, then to the one-shot list.
      if (requestCode == RequestImage) {
        await HandleAddImageComplete(resHandleAddImage!, resultCode, data);
      }
      else if (requestCode == RequestWriteSettings) {
        // The permission itself is rechecked; the result code is not used.
        var canWriteSettings = Settings.System.CanWrite(this);
        foreach (var callback in writeSettingsCallbacks.ToArray())
          if (callback(canWriteSettings))
            writeSettingsCallbacks.Remove(callback);
      }
      else {
        var handled = false;
        // The first persistent callback returning true stops the search and skips the one-shot
        // list.
        foreach (var callback in persistentActivityResultCallbacks) {
          handled = callback(requestCode, resultCode, data);
          if (handled)
            break;
        }
        if (!handled) {
          // Codes are unique, so at most one entry matches; it is removed after its call even when
          // the call throws.
          var result = activityResultCallbacks.SingleOrDefault(x => x.Item1 == requestCode);
          if (result != null) {
            try {
              result.Item2(data, resultCode);
            }
            catch (Exception ex) {
              // This response is unexpected and should'n be kept alive
              Android.Util.Log.Warn("WEBAPP", "MainActivity.OnActivityResult(): exception while calling callback: " + ex);
            }
            activityResultCallbacks.Remove(result);
          }
        }
      }
    }

    public void SetKeepScreenOn(bool keepScreenOn) {
      if (keepScreenOn)
        Window!.AddFlags(WindowManagerFlags.KeepScreenOn);
      else
        Window!.ClearFlags(WindowManagerFlags.KeepScreenOn);
    }

    public void SendPlatformUpdate(object? token) {
      // A null token becomes the JavaScript literal null; anything else is inlined as JSON.
      var tokenJson = token == null ? "null" : JsonConvert.SerializeObject(token) ?? "";
      webView!.EvaluateJavascript($"window.storeAction('platformUpdate', {tokenJson})", null);
    }

    public void SendPlatformState(object? data, bool? isSynched = null) {
      var storeState = new {
        data,
        isSynched
      };
      // The camelCase resolver renames nested members too: data of new { Foo = 1 } with isSynched
      // null reaches the page as {"data":{"foo":1},"isSynched":null}.
      webView!.EvaluateJavascript($"window.storeCommit('setPlatformState', {JsonConvert.SerializeObject(storeState, new JsonSerializerSettings() { 
        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
      })})", null);
    }
    #endregion
    #region IOnApplyWindowInsetsListener

    WindowInsetsCompat IOnApplyWindowInsetsListener.OnApplyWindowInsets(View v, WindowInsetsCompat insets) {
      WindowInsetsCompat defaultInsets = insets;
      // Measured once, in dp rounded to nearest: a 72 px inset at density 2.75 gives 72 / 2.75 +
      // 0.5 = 26.68, stored as 26.
      if (safeAreaTop == -1)
        safeAreaTop = (int)(insets.SystemWindowInsetTop / Resources!.DisplayMetrics!.Density + 0.5f);
      if (safeAreaBottom == -1)
        safeAreaBottom = (int)(insets.SystemWindowInsetBottom / Resources!.DisplayMetrics!.Density + 0.5f);
      return defaultInsets;
    }
    #endregion
  }
}
