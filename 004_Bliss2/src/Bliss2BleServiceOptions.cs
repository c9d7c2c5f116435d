using System.Linq;

using Bliss2.Model;

using Velravo.WebApp;

using Microsoft.Extensions.DependencyInjection;

namespace Bliss2
{
    /// <summary>
    /// Timing settings for the gateway link, all in milliseconds; 60000 is one minute, 30000 half a
    /// minute.
    /// </summary>
    public class Bliss2BleServiceOptions
    {
        public int Delay = 60000; // Time wait between collect() command to gateway
        public int MaxGatewayConnectionWait = 30000; // Time wait before app disconnects from undetected gateway
        public int MaxCommandWait = 15000; // Time wait before output gateway command fails
        public int MaxGatewayClockError = 30000; // Maximun allowed clock error between gateway and app
    }
}
