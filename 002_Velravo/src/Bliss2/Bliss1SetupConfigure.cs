/*
 * Sends Wi-Fi credentials and an MQTT broker host and port to the thermostat's setup form in one
 * HTTP GET query string, and returns true if the request succeeds or false on any failure during
 * it. The form address comes from Bliss1SetupOptions.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Util;
using Microsoft.Extensions.Options;

namespace Bliss2
{
    public class Bliss1SetupConfigure
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly string endPoint;

        public Bliss1SetupConfigure(IHttpClientFactory httpClientFactory, IOptions<Bliss1SetupOptions> options)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.endPoint = options.Value.EndPoint;
        }

        public async Task<bool> Execute(JObject settings)
        {
            var ssid = (string)settings["ssid"];
            var password = (string)settings["password"];
            var host = (string)settings["mqttHostAddress"];
            var port = (int)settings["mqttHostPort"];

            var client = httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(10);

            // Only the SSID and password are escaped, while host and port are inserted as given. A
            // null SSID or password makes the escape throw here, before the try, so that error
            // reaches the caller instead of becoming false.
            var url = $"{endPoint}/form?SSI={Uri.EscapeDataString(ssid)}&PWD={Uri.EscapeDataString(password)}&HOST={host}&PORT={port}";
            
            try
            {
                // The logged URL keeps the real SSID but replaces the password.
                Log.Debug("BLISS2", $"Configuring Bliss at " + $"{endPoint}/form?SSI={Uri.EscapeDataString(ssid)}&PWD=(REDACTED)&HOST={host}&PORT={port}");
                await client.GetStringAsync(url);
            }
            catch (Exception ex)
            {
                Log.Debug("BLISS2", $"Configuring Bliss resulted in exception:");
                Log.Debug("BLISS2", ex.ToString());
                // Timeouts after the 10-second limit and non-success responses both end up here.
                // The response body is never read.
                return false;
            }

            return true;
        }
    }
}
