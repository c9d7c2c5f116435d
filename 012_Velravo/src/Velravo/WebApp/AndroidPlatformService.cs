/*
 * Provides the Android side of the platform service used by the rest of the app. It reads the app
 * name, version, build, locale and time zone from the device, and keeps a local database file
 * under the app's files directory. That file is seeded from a bundled clean copy and then upgraded
 * or cleared with SQL scripts read from the "sql" assets folder. It pushes sync state, UI
 * refreshes and store commits or actions to the page by running JavaScript on the WebView, always
 * hopping to the main activity's UI thread first. Calls that need the main activity do nothing
 * when it is null, except RunOnUiThread and OpenUrlInBrowser, which use it directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.Content.PM;
using Velravo.Sync.Client;

namespace Velravo.WebApp
{
    public class AndroidPlatformService : IToolboxNfcPlatformService, IPlatformService
    {
        private readonly AndroidActivityAccessor activityAccessor;
        /// <summary>
        /// Resolved once, when the service is constructed, from the application context rather than
        /// an activity, so it exists before any activity does; both database methods use this path.
        /// </summary>
        public readonly string DatabasePath = Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "toolbox-1.db");

        public AndroidPlatformService(AndroidActivityAccessor activityAccessor)
        {
            this.activityAccessor = activityAccessor;
        }

        public string ApplicationName
        {
            get
            {
                // Reads through CurrentActivity, whereas every other member here goes through
                // MainActivity.
                return activityAccessor.CurrentActivity.GetString(Resource.String.app_name);
            }
        }

        public string ApplicationVersion
        {
            get
            {
                // Null when there is no main activity, because GetPackageInfo then returns null.
                return GetPackageInfo()?.VersionName;
            }
        }

        public string ApplicationBuild
        {
            get
            {
                var info = GetPackageInfo();
                // Gives an empty string rather than null when package info is missing; otherwise
                // the long version code as decimal text, for example 1042 becomes "1042".
                return info != null ? PackageInfoCompat.GetLongVersionCode(info).ToString() : "";
            }
        }

        public string PlatformLanguage
        {
            get
            {
                // A BCP 47 tag from the JVM default locale, for example "en-US".
                return Java.Util.Locale.Default.ToLanguageTag();
            }
        }

        public string PlatformTimezone
        {
            get
            {
                return Java.Util.TimeZone.Default.ID;
            }
        }

        public void ClearDatabase()
        {
            var assets = activityAccessor.MainActivity.Assets;

            // Null when the assets have no sql/clear.sql.
            string clearScriptFilename = assets.List("sql").Where(filename => filename == "clear.sql").SingleOrDefault();

            var clearScript = new DatabaseScript
            {
                Name = clearScriptFilename,
                ReadAllTextAsync = async () =>
                {
                    // The asset is opened only when Database.ClearDatabase asks for the script
                    // text, and it is closed again after reading.
                    using (Stream stream = assets.Open("sql/" + clearScriptFilename))
                    using (var reader = new StreamReader(stream))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            };

            // Nothing is cleared when the database file has not been created yet.
            if (File.Exists(DatabasePath))
            {
                // The clear is started on the thread pool and not awaited, so ClearDatabase
                // returns before it finishes.
                Task.Run(async () => { await Database.ClearDatabase(null, DatabasePath, clearScript); });
            }
        }

        public void EnsureDatabaseExists()
        {
            var assets = activityAccessor.MainActivity.Assets;

            // Copies the bundled clean database only when that asset exists and no database file
            // is present, so an existing database is left alone.
            if (assets.List("").Contains("toolbox-clean.db") && !File.Exists(DatabasePath))
            {
                using (Stream input = assets.Open("toolbox-clean.db"))
                using (FileStream output = File.OpenWrite(DatabasePath))
                {
                    input.CopyTo(output);
                }
            }

            // Every script in the sql folder except clear.sql is handed to the upgrade as a
            // candidate; the query is lazy and is enumerated inside UpgradeDatabase.
            var upgrades = assets.List("sql").Where(filename => filename != "clear.sql");

            async Task UpgradeDatabase()
            { 
                string databasePath = DatabasePath;

                // Each script's asset is opened only when its text is requested, one stream per
                // read.
                await Database.EnsureDatabaseExists(
                    null,
                    databasePath,
                    upgrades.Select(x => new DatabaseScript
                    {
                        Name = x,
                        ReadAllTextAsync = async () =>
                        {
                            using (Stream stream = assets.Open("sql/" + x))
                            using (var reader = new StreamReader(stream))
                            {
                                return await reader.ReadToEndAsync();
                            }
                        }
                    })
                );
            };

            // Blocks until the upgrade completes, so the database is ready when this method
            // returns; an upgrade failure surfaces from Wait as an AggregateException.
            Task.Run(UpgradeDatabase).Wait();
        }

        public void PushSyncClientState(object state)
        {
            var activity = activityAccessor.MainActivity;

            var clientState = state as SyncClientState;

            if (activity != null)
            {
                activity.RunOnUiThread(() =>
                {
                    // isSynched is true only while the sync state is InProgress; the page receives
                    // no other data here.
                    activity.SendPlatformState(data: null, isSynched: clientState.SyncState == SyncClientState.State.InProgress);
                });
            }
        }

        public void RequestUIRefresh(object token)
        {
            var activity = activityAccessor.MainActivity;
            // With no main activity the refresh request is dropped.
            if (activity != null)
            {
                activity.RunOnUiThread(() =>
                {
                    activity.SendPlatformUpdate(token);
                });
            }
        }

        public void SendSyncForecast(object forecast)
        {
            // The forecast reaches the page as the "setSyncForecast" store mutation.
            StoreCommit("setSyncForecast", forecast);
        }

        public void StoreCommit(string mutation, object data)
        {
            // For example StoreCommit("setSyncForecast", new { Count = 3 }) runs
            // window.storeCommit('setSyncForecast', {"count":3}); the mutation name is inserted
            // verbatim between single quotes.
            EvaluateJavascript($"window.storeCommit('{mutation}', {SerializeStoreData(data)})");
        }

        public void StoreAction(string action, object data)
        {
            EvaluateJavascript($"window.storeAction('{action}', {SerializeStoreData(data)})");
        }

        public Task RunOnUiThread(Action action)
        {
            // Wraps the action as a function returning a dummy 0, so both overloads share the
            // TaskCompletionSource path and exceptions are captured the same way.
            return RunOnUiThread(() =>
            {
                action();
                return 0;
            });
        }

        /// <summary>
        /// The task ends with the function's result, or with its exception, once the UI thread has
        /// run it.
        /// </summary>
        public Task<T> RunOnUiThread<T>(Func<T> function)
        {
            var tcs = new TaskCompletionSource<T>();
            activityAccessor.MainActivity.RunOnUiThread(() =>
            {
                try
                {
                    tcs.SetResult(function());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            // Returned at once; it completes only after the UI thread has run the callback.
            return tcs.Task;
        }

        public void SetKeepScreenOn(bool keepOn)
        {
            var activity = activityAccessor.MainActivity;
            // Does nothing when there is no main activity.
            activity?.RunOnUiThread(() => activity.SetKeepScreenOn(keepOn));
        }

        public void SetPreference(string key, string value)
        {
            Xamarin.Essentials.Preferences.Set(key, value);
        }

        public string GetPreference(string key)
        {
            // Null when the key has never been set.
            return Xamarin.Essentials.Preferences.Get(key, null);
        }

        /// <summary>
        /// Camel-cased JSON, so the page's store gets its own field names; null is the JavaScript
        /// literal null.
        /// </summary>
        static string SerializeStoreData(object data)
        {
            // For example new { SyncId = 5, IsDone = true } becomes {"syncId":5,"isDone":true}.
            return data == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(data, new Newtonsoft.Json.JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
        }

        void EvaluateJavascript(string script)
        {
            var activity = activityAccessor.MainActivity;
            if (activity != null)
            {
                activity.RunOnUiThread(() =>
                {
                    // The WebView is looked up by id on every call, on the UI thread, and the
                    // script's result is discarded because no callback is given.
                    activity.FindViewById<CustomWebView>(Resource.Id.webview).EvaluateJavascript(script, null);
                });
            }
        }

        PackageInfo GetPackageInfo()
        {
            PackageInfo info = null;
            var activity = activityAccessor.MainActivity;
            if (activity != null)
            {
                // Flag 0 asks for the basic package info only.
                info = activity.PackageManager.GetPackageInfo(activity.PackageName, 0);
            }
            return info;
        }

        public Task OpenUrlInBrowser(string url)
        {
            Android.Net.Uri uri = Android.Net.Uri.Parse(url);
            Android.Content.Intent intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
            // A view intent, so the system picks the app that handles the URL; the returned task
            // is already complete.
            activityAccessor.MainActivity.StartActivity(intent);
            return Task.CompletedTask;
        }

        public Task<string> CheckTrackingAuthorizationStatus()
        {
            // Android has no tracking authorization, so this always completes with an empty
            // string.
            return Task.FromResult(string.Empty);
        }

        public Task<bool> CheckResourceExists(string url)
        {
            var parts = url.Split('/');
            // For example "webapp/img/logo.png" lists the asset folder "webapp/img" and checks for
            // "logo.png"; a name with no slash lists the assets root.
            return Task.FromResult(Android.App.Application.Context.Assets.List(Path.Combine(parts.Take(parts.Length - 1).ToArray())).Contains(parts.Last()));
        }
    }
}
