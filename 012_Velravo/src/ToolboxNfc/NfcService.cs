/*
 * Picks an NFC session type from a device tag and routes all tag operations to the session last
 * created. Connect creates an NfcFinderSession for six device families, an Nfc7MSession for the 7M
 * family, and otherwise returns false. ReadData, WriteData and SetTag all act on that session, so
 * Connect must run first. Disconnect tells the web page that NFC is no longer running and stops
 * the session.
 */
using Android.App;
using Android.Nfc;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Velravo.WebApp;
using Java.IO;
using Java.Lang;
using Microsoft.Extensions.Logging;
using Org.Json;
using System;
using System.Threading.Tasks;


namespace ToolboxNfc
{
    /// <summary>
    /// Provides an Android implementation of the <see cref="INfcService"/> service for NFC-Mid applications,
    /// </summary>
    public class NfcService : INfcService
    {
        private readonly ILogger<NfcService> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly AndroidActivityAccessor activityAccessor;

        /// <summary>
        /// Each Connect replaces this without stopping the previous session. It stays null until
        /// the first Connect.
        /// </summary>
        private NfcSession nfcSession = null;

        /// <summary>
        /// Constructs a new Android NFC service.
        /// </summary>
        public NfcService(AndroidActivityAccessor activityAccessor, ILoggerFactory loggerFactory)
        {
            if (loggerFactory is null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }
            this.logger = loggerFactory.CreateLogger<NfcService>();
            this.loggerFactory = loggerFactory;
            this.activityAccessor = activityAccessor;
        }

        public Task<bool> Connect(string deviceTag, Model.Command.CommandType operationType)
        {
            // Checks run in order, so the first family that matches decides the session type.
            if (GarlaVia.DeviceInfo.Is1251FamilyTag(deviceTag)      ||
                GarlaVia.DeviceInfo.Is126xFamilyTag(deviceTag)      ||
                GarlaVia.DeviceInfo.Is1281FamilyTag(deviceTag)      ||
                GarlaVia.DeviceInfo.Is12AxFamilyTag(deviceTag)      ||
                GarlaVia.DeviceInfo.Is8402FamilyTag(deviceTag)      ||
                GarlaVia.DeviceInfo.Is7051FamilyTag(deviceTag))
            {
                nfcSession = new NfcFinderSession(loggerFactory);
            }
            else if (GarlaVia.DeviceInfo.Is7MFamilyTag(deviceTag))
            {
                nfcSession = new Nfc7MSession(loggerFactory);
            }
            else
            {
                logger.LogError("Device with tag {DeviceTag} not handled", deviceTag);
                // An unhandled tag gives an already completed false task and leaves nfcSession
                // unchanged.
                var t = new TaskCompletionSource<bool>();
                t.TrySetResult(false);
                return t.Task;
            }
            // A new session is never active, so this task stays pending until SetTag delivers a
            // tag, then completes with true.
            return nfcSession.StartSession();
        }

        public Task<bool> Disconnect(NfcResult errorCode)
        {
            var activity = activityAccessor.MainActivity;
            var webView = activity.FindViewById<CustomWebView>(Resource.Id.webview);
            // EvaluateJavascript must run on the UI thread. StopSession below does not wait for
            // the script.
            activity.RunOnUiThread(() =>
            {
                webView.EvaluateJavascript("window.storeCommit('setNfcRunning', false)", null);
            });
            return nfcSession.StopSession();
        }

        public Task<NfcDeviceData> ReadData(int offset, int size)
        {
            // The session returns null instead of a task when no tag has been set or after it was
            // stopped.
            return nfcSession.ReadAsync(offset, size);
        }

        public Task<NfcDeviceData> WriteData(byte[] conf, int writeOffset)
        {
            return nfcSession.WriteAsync(conf, writeOffset);
        }

        /// <summary>
        /// ToolboxNfcActivityDelegate calls this when Android detects a tag, which marks the
        /// current session active.
        /// </summary>
        public void SetTag(Tag tag)
        {
            nfcSession.SetTag(tag);
        }
    }
}
