/*
 * Lets a delegate build the main activity's dispatcher, follow its lifecycle and act on NFC tags.
 */
using Android.Nfc;

namespace Velravo.WebApp
{
    public interface IMainActivityDelegate
    {
        DispatcherBuilder Initialize(MainActivity activity);

        void OnCreate();
        void OnStart();
        void OnStop();
        void OnPause();
        void OnResume();

        void ExecuteNfcAction(Tag tag);
    }
}
