/*
 * Contract for an object that receives a MainActivity in Initialize and then handles its lifecycle
 * callbacks, home page URL and NFC actions.
 */
using System;
using Android.Content;
using Android.Nfc;

namespace Velravo.WebApp
{
    public interface IMainActivityDelegate
    {
        DispatcherBuilder Initialize(MainActivity activity);

        Uri HomepageUrl();

        void OnCreate();

        void OnStart();

        void OnStop();

        void OnPause();

        void OnResume();

        void ExecuteNfcAction(Tag tag, string action);
    }
}
