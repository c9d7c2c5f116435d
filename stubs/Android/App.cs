// Stands in for Android.App of Mono.Android: the application, activities, services and pending intents.
// Components run in this process; what an intent starts is decided by the runner (ActivityThread.Host),
// which creates the app's own components and prints the rest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// The process side of the system: the application, the package's folders and the runner that starts
    /// components. The runner sets it up before it creates the application.
    /// </summary>
    public static class ActivityThread
    {
        private static readonly object outputLock = new object();

        /// <summary>What the system does with intents; set by the runner.</summary>
        public interface IHost
        {
            void StartActivity(Context from, Intent intent, int requestCode);
            void FinishActivity(Activity activity);
            bool BindService(Context from, Intent service, IServiceConnection connection);
            void UnbindService(Context from, IServiceConnection connection);
            /// <summary>Delivers to the app's own receivers; false when none of them takes it.</summary>
            bool SendBroadcast(Context from, Intent intent);
        }

        public static IHost Host { get; set; }
        public static Application Application { get; set; }
        /// <summary>The head's assembly: its Resource classes and components.</summary>
        public static Assembly AppAssembly { get; set; }
        /// <summary>The head's folder, holding Assets/ and Resources/.</summary>
        public static string PackageDir { get; set; } = ".";
        /// <summary>Stands in for the device storage of the app: files/, external/, preferences.</summary>
        public static string DataDir { get; set; } = Path.Combine(".androiddata", "app");
        public static string PackageName { get; set; } = "app";
        public static string VersionName { get; set; } = "1.0";
        public static long VersionCode { get; set; } = 1;

        /// <summary>Writes one block to standard output without mixing it with other threads' output.</summary>
        public static void Print(string text)
        {
            lock (outputLock)
                Console.Out.WriteLine(text);
        }

        internal static void PostToMain(Action action)
        {
            if (Looper.MainLooper == null || Looper.MainLooper.IsCurrentThread)
                action();
            else
                Looper.MainLooper.Post(action);
        }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public class Application : ContextWrapper
    {
        private readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { }
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        public static Context Context => ActivityThread.Application;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Add(callback); }
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Remove(callback); }

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] current;
            lock (callbacks) current = callbacks.ToArray();
            foreach (var callback in current)
                call(callback);
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    /// <summary>
    /// An activity; the runner calls its Perform* methods in lifecycle order. Its views come from the
    /// head's Resources/layout files.
    /// </summary>
    public class Activity : ContextWrapper
    {
        private View contentView;
        private bool insetsDispatched;

        public Activity() { Window = new Window(this); }
        protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : this() { }

        public Application Application => ActivityThread.Application;
        public Intent Intent { get; set; }
        public Window Window { get; }
        public bool IsFinishing { get; private set; }
        internal Result ResultCode { get; private set; } = Result.Canceled;
        internal Intent ResultData { get; private set; }
        /// <summary>The activity that started this one for a result, and its request code.</summary>
        internal Activity Caller { get; set; }
        internal int RequestCode { get; set; } = -1;
        internal View ContentView => contentView;

        protected virtual void OnCreate(Bundle savedInstanceState) { Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState)); }
        protected virtual void OnStart() { Application?.Dispatch(c => c.OnActivityStarted(this)); }
        protected virtual void OnResume() { Application?.Dispatch(c => c.OnActivityResumed(this)); }
        protected virtual void OnPause() { Application?.Dispatch(c => c.OnActivityPaused(this)); }
        protected virtual void OnStop() { Application?.Dispatch(c => c.OnActivityStopped(this)); }
        protected virtual void OnDestroy() { Application?.Dispatch(c => c.OnActivityDestroyed(this)); }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnBackPressed() { Finish(); }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        internal void PerformCreate(Intent intent)
        {
            Intent = intent;
            OnCreate(null);
        }
        internal void PerformStart() => OnStart();
        internal void PerformResume()
        {
            OnResume();
            // The window is laid out after the first resume: the views with an insets listener get the
            // system bars' insets then.
            if (!insetsDispatched && contentView != null)
            {
                insetsDispatched = true;
                contentView.DispatchApplyWindowInsets(new AndroidX.Core.View.WindowInsetsCompat(0, Window.StatusBarHeight, 0, 0));
            }
        }
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
        internal void PerformDestroy()
        {
            contentView?.DispatchDetachedFromWindow();
            OnDestroy();
        }
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public void RunOnUiThread(Action action) => ActivityThread.PostToMain(action);

        public virtual void SetTheme(int resid) { }

        public virtual void SetContentView(int layoutResID) => SetContentView(LayoutInflater.From(this).Inflate(layoutResID, null));

        public virtual void SetContentView(View view) { contentView = view; }

        public View FindViewById(int id) => contentView?.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        public virtual void StartActivityForResult(Intent intent, int requestCode) => ActivityThread.Host?.StartActivity(this, intent, requestCode);

        public void SetResult([GeneratedEnum] Result resultCode) => SetResult(resultCode, null);

        public void SetResult([GeneratedEnum] Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            ActivityThread.Host?.FinishActivity(this);
        }
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() { }
        protected Service(IntPtr javaReference, JniHandleOwnership transfer) { }

        public Application Application => ActivityThread.Application;

        public virtual void OnCreate() { }
        public abstract IBinder OnBind(Intent intent);
        public virtual bool OnUnbind(Intent intent) => false;
        public virtual void OnDestroy() { }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x4000000,
        Mutable = 0x2000000,
        UpdateCurrent = 0x8000000,
    }

    /// <summary>An intent kept to be sent later, as the activity, broadcast or service it was made for.</summary>
    public sealed class PendingIntent : Java.Lang.Object, IParcelable
    {
        private readonly Context context;
        private readonly Func<Context, Intent, bool> send;

        private PendingIntent(Context context, Intent intent, Func<Context, Intent, bool> send)
        {
            this.context = context;
            this.send = send;
            Intent = intent;
        }

        internal Intent Intent { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags) =>
            new PendingIntent(context, intent, (c, i) => { c.StartActivity(i); return true; });

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags) =>
            new PendingIntent(context, intent, (c, i) => { c.SendBroadcast(i); return true; });

        /// <summary>Sends the intent with the extras of <paramref name="fillIn"/> added.</summary>
        internal void Send(Intent fillIn) => send(context, new Intent(Intent).PutExtras(fillIn));
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public bool Exported { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }
}
