/*
 * Base for activity delegates: a subclass must supply Initialize, which returns the
 * DispatcherBuilder, and may override the empty lifecycle and NFC hooks it needs.
 */
using Android.Nfc;
using Android.Webkit;

namespace Velravo.WebApp
{
    public abstract class MainActivityDelegate : IMainActivityDelegate
    {
        public abstract DispatcherBuilder Initialize(MainActivity activity);
        
        public virtual void OnCreate()
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void ExecuteNfcAction(Tag tag)
        {
        }

        public override string ToString()
        {
            // For example "MainActivityDelegate@1a2b3c", with the hash code in lowercase hex.
            return "MainActivityDelegate@" + GetHashCode().ToString("x");
        }
    }
}
