/*
 * Reads the main activity, current activity and application context from MainApplication.Current
 * on each access; nothing is cached here.
 */
namespace Velravo.WebApp;

public class AndroidActivityAccessor {
  public MainActivity MainActivity => MainApplication.Current.MainActivity;
  public Android.App.Activity CurrentActivity => MainApplication.Current.Activity;
  public Android.Content.Context ApplicationContext => MainApplication.Current.Instance.ApplicationContext;
}
