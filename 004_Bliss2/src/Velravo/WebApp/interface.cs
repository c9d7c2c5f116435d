using System;
using System.Threading.Tasks;
using GarlaVia.Mobile;

namespace Velravo.WebApp
{
    /// <summary>
    /// Direction of a geofence crossing reported in an alert.
    /// </summary>
    public enum AlertTriggeredEventType
    {
        Enter, Exit        
    }

    public interface IBluetoothServiceAccessor
    {
        Task<IBluetoothService> GetBluetoothService();
    }

    /// <summary>
    /// Raises AlertTriggered for crossings of the regions passed to SetAlerts.
    /// </summary>
    public interface IGeofencingService
    {
        event EventHandler<AlertTriggeredEventArgs> AlertTriggered;
        void SetAlerts(GeofenceData[] data);
        void OnAlertTriggered(AlertTriggeredEventArgs alertTriggeredEventArgs);
        /// <summary>
        /// True when the user must be told about background location use.
        /// </summary>
        bool IsBackgroundLocationUserInformationNeeded();
    }
}
