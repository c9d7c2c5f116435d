/*
 * Settings object holding the server name used for network reachability checks, with a default
 * value.
 */
namespace Velravo.WebApp
{
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using Microsoft.Extensions.Logging;

    public class NetworkServiceOptions
    {
        public string ReachabilityCheckServer { get; set; } = "www.google.com";
    }
}
