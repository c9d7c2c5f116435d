/*
 * Gives main-activity delegates a base class in which only dispatcher setup must be supplied; the
 * lifecycle and NFC hooks default to doing nothing.
 */
using System;
using Android.Nfc;

namespace Velravo.WebApp
{
    /// <summary>
    /// An implementation of `IMainActivityDelegate` for MainActivity.
    ///
    /// Provides basic functionality, and must be subclassed to implement.
    /// </summary>
    public abstract class MainActivityDelegate : IMainActivityDelegate
    {
        public abstract DispatcherBuilder Initialize(MainActivity activity);

        public virtual Uri HomepageUrl()
            => new Uri($"http://localhost/?platform=android&platformVersion={(int)Android.OS.Build.VERSION.SdkInt}");

        public virtual void OnCreate() { }
        public virtual void OnStart() { }
        public virtual void OnStop() { }
        public virtual void OnPause() { }
        public virtual void OnResume() { }

        public virtual void ExecuteNfcAction(Tag? tag, string action) { }

        /// <summary>
        /// The hash code is formatted in lowercase hex, giving names like MainActivityDelegate@2a.
        /// </summary>
        public override string ToString()
            => $"MainActivityDelegate@{GetHashCode():x}";
    }
}
