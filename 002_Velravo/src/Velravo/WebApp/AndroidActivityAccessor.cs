/*
 * Exposes the main activity, the current activity and the application context, reading each from
 * MainApplication.Current every time it is accessed.
 */
using Android.App;
using Android.Content;
using AndroidX.Fragment.App;
using Velravo.WebApp;

namespace Velravo.WebApp
{
    public class AndroidActivityAccessor
    {
        public MainActivity MainActivity => MainApplication.Current.MainActivity;
        public Activity CurrentActivity => MainApplication.Current.Activity;
        public Context ApplicationContext => MainApplication.Current.Instance.ApplicationContext;
    }
}
