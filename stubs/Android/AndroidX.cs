// Stands in for the AndroidX libraries (Fragment, AppCompat, Core): activity bases, permission checks
// (every permission is granted), window insets, file provider and package info helpers.
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Activity { }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }
}

namespace AndroidX.AppCompat.View.Menu
{
    /// <summary>Imported by the heads, not called.</summary>
    public class MenuBuilder : Java.Lang.Object { }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// Always false here, whatever the permission; AndroidX returns true once the user has
        /// denied the permission without asking not to be asked again.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;

        /// <summary>Every permission is granted: the result comes back at once, on the main thread.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var grants = new Permission[permissions.Length];
            activity.RunOnUiThread(() => activity.OnRequestPermissionsResult(requestCode, permissions, grants));
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
    }

    /// <summary>Hands out content URIs for files under the data folder: content://authority/path.</summary>
    public class FileProvider : Java.Lang.Object
    {
        /// <summary>
        /// No paths configuration is read here: the URI path is the file's path relative to the
        /// data folder. A file outside that folder gets a path starting with "..", where AndroidX
        /// throws.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse($"content://{authority}/{System.IO.Path.GetRelativePath(ActivityThread.DataDir, file.AbsolutePath).Replace('\\', '/')}");
    }
}

namespace AndroidX.Core.Content.PM
{
    public static class PackageInfoCompat
    {
        public static long GetLongVersionCode(PackageInfo info) => info.LongVersionCode;
    }
}

namespace AndroidX.Core.View
{
    public interface IOnApplyWindowInsetsListener
    {
        WindowInsetsCompat OnApplyWindowInsets(Android.Views.View v, WindowInsetsCompat insets);
    }

    public class WindowInsetsCompat : Java.Lang.Object
    {
        internal WindowInsetsCompat(int left, int top, int right, int bottom)
        {
            SystemWindowInsetLeft = left;
            SystemWindowInsetTop = top;
            SystemWindowInsetRight = right;
            SystemWindowInsetBottom = bottom;
        }

        public int SystemWindowInsetLeft { get; }
        public int SystemWindowInsetTop { get; }
        public int SystemWindowInsetRight { get; }
        public int SystemWindowInsetBottom { get; }

        public WindowInsetsCompat ReplaceSystemWindowInsets(int left, int top, int right, int bottom) =>
            new WindowInsetsCompat(left, top, right, bottom);
    }

    public static class ViewCompat
    {
        public static void SetOnApplyWindowInsetsListener(Android.Views.View v, IOnApplyWindowInsetsListener listener) =>
            v.SetOnApplyWindowInsetsListener(listener);
    }

    public static class WindowCompat
    {
        /// <summary>
        /// Does nothing here; the window is left as it is.
        /// </summary>
        public static void SetDecorFitsSystemWindows(Window window, bool decorFitsSystemWindows) { }
    }
}
