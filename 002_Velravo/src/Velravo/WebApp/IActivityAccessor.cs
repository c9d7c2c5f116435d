/*
 * Exposes the main activity, the current activity and the application context.
 */
using Android.App;
using Android.Content;

namespace Velravo.WebApp
{
    public interface IActivityAccessor
    {
        MainActivity MainActivity { get; }

        Activity CurrentActivity { get; }

        Context ApplicationContext { get; }
    }
}
