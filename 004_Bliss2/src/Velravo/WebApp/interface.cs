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

    /// <summary>
    /// A circular region around a house, handed to IGeofencingService.SetAlerts.
    /// </summary>
    public class GeofenceData
    {
        public string Handle { get; set; }
        public string Name { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public double Range { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// A crossing of the region of the house Handle, at the location Lat, Lng.
    /// </summary>
    public class AlertTriggeredEventArgs : EventArgs
    {
        public string Handle { get; set; }
        public AlertTriggeredEventType Type { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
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
