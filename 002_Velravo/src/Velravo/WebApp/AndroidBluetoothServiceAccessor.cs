/*
 * Hands out the Bluetooth service by asking whichever main activity the shared activity accessor
 * holds at the time of the call.
 */
using System;
using System.Threading.Tasks;
using GarlaVia.Mobile;

namespace Velravo.WebApp
{
    public class AndroidBluetoothServiceAccessor : IBluetoothServiceAccessor
    {
        private AndroidActivityAccessor activityAccessor;

        public AndroidBluetoothServiceAccessor(AndroidActivityAccessor activityAccessor)
        {
            this.activityAccessor = activityAccessor ?? throw new ArgumentNullException(nameof(activityAccessor));
        }

        /// <summary>
        /// When no main activity is set, this returns null instead of a task, so awaiting the
        /// result throws.
        /// </summary>
        public Task<IBluetoothService> GetBluetoothService()
            => activityAccessor.MainActivity?.GetBluetoothService();
    }
}
