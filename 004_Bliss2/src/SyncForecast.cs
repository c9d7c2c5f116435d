/*
 * Sync forecast result: a status string and a device count, plus the four status constants SENT,
 * RECEIVED, ERROR and SYNCHED.
 */
namespace Bliss2
{
    public class SyncForecast
    {
        public string Status { get; set; }
        public int DevicesCount { get; set; }
    }

    public class SyncForecastStatus
    {
        public const string Sent = "SENT";
        public const string Received = "RECEIVED";
        public const string Error = "ERROR";
        public const string Synched = "SYNCHED";
    }
}
