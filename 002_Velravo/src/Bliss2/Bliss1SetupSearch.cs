/*
 * Polls the thermostat's setup address until its page shows a serial number, then returns that
 * number, or returns null once the token is cancelled. Start supplies a 5-second default for the
 * timeout. That timeout serves both as the HTTP client timeout and as the sleep interval while
 * paused. Pause and Resume only flip a flag, and the polling loop checks it once per pass.
 */
using Android.Text;
using Android.Text.Method;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using Android.Util;
using Microsoft.Extensions.Options;

namespace Bliss2
{
    /// <summary>
    /// Search for newly-flashed Bliss devices and return devices' serial numbers.
    /// </summary>
    public class Bliss1SetupSearch
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly string endPoint;
        /// <summary>
        /// Set by Pause and cleared by Resume; the polling loop reads it at the start of each pass.
        /// </summary>
        private bool isPaused;

        public Bliss1SetupSearch(IHttpClientFactory httpClientFactory, IOptions<Bliss1SetupOptions> options)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.endPoint = options.Value.EndPoint;
        }
 
        /// <summary>
        /// Without a timeout, each request may take up to 5000 ms, and each paused pass sleeps that
        /// long.
        /// </summary>
        public Task<string> Start(CancellationToken cancellationToken, TimeSpan? timeout = default)
        {
            return Execute(cancellationToken, timeout ?? TimeSpan.FromMilliseconds(5000));
        }

        public void Pause()
        {
            this.isPaused = true;
        }

        public void Resume()
        {
            this.isPaused = false;
        }

        private async Task<string> Execute(CancellationToken cancellationToken = default, TimeSpan timeout = default)
        {
            var client = httpClientFactory.CreateClient();
            client.Timeout = timeout;

            // Cancellation is checked only between passes. A failed request is retried at once,
            // with no delay, until a page matches.
            while (!cancellationToken.IsCancellationRequested)
            {
                string body = null;

                try
                {
                    if (isPaused) {
                        Log.Debug("BLISS2", $"Looking for Bliss: paused; sleeping for {timeout}");
                        // This delay does not take the token, so cancellation during a pause is
                        // noticed only after the full interval.
                        await Task.Delay(timeout);
                    }
                    else {
                        Log.Debug("BLISS2", $"Looking for Bliss at {endPoint}");
                        body = await client.GetStringAsync(endPoint);                       
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("BLISS2", "Looking for Bliss: not found");
                    Log.Debug("BLISS2", ex.ToString());
                }

                if (body != null)
                {
                    // For a page containing "Thermostat S/N: 104233", group 1 captures "104233". A
                    // page without that pattern just leads to another poll.
                    var match = Regex.Match(body, "Thermostat\\sS/N:\\s(\\d+)");

                    if (match.Success)
                    {
                        Log.Debug("BLISS2", $"Found Bliss with serial number " + match.Groups[1].Value);

                        return match.Groups[1].Value;
                    }
                }

                body = null;
            }

            // Reached only when the token is cancelled, because every other path either loops or
            // returns a serial number.
            return null;
        }
    }

    /// <summary>
    /// Bound from configuration by the host: the address of the thermostat's own web form, which
    /// the search polls and the configuration sends to.
    /// </summary>
    public class Bliss1SetupOptions
    {
        public string EndPoint { get; set; }
    }
}
