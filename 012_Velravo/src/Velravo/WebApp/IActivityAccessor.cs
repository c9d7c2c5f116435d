/*
 * Gives access to the main activity, the current activity and the application context.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Velravo.WebApp
{
    public interface IActivityAccessor
    {
        MainActivity MainActivity { get; }
        Activity CurrentActivity { get; }
        Context ApplicationContext { get; }
    }
}
