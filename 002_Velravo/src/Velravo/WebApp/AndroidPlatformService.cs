/*
 * Implements the platform service for Android through the activity accessor: UI-thread dispatch,
 * app metadata, locale, preferences, opening a browser and the database file in the app's private
 * files directory. The database is seeded from a bundled asset and is upgraded or cleared with SQL
 * scripts that are read lazily from the "sql" asset folder. State changes reach the web front end
 * as JavaScript store calls evaluated in the main activity. Many members look up the activity at
 * call time and so depend on it being set.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Webkit;
using AndroidX.Core.Content.PM;
using Bliss2;
using GarlaVia;
using Java.Util;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Xamarin.Essentials;
using Application = Android.App.Application;
using Debug = System.Diagnostics.Debug;
using Uri = Android.Net.Uri;

namespace Velravo.WebApp
{
	public class AndroidPlatformService : BlissPlatformService
	{
		private readonly AndroidActivityAccessor activityAccessor;

        // This will have a similar location on both Android (and iOS).
        // Android:
        // Description:   Files stored at this path survive upgrades
        // Returns the absolute path to the directory on the filesystem where files created with 
        // OpenFileOutput(String, FileCreationMode) are stored.
        // 
        // iOS: 
        // static var applicationSupportDirectory: String? { get }
        // Return Value:   path as a String
        // C#
        // For apps that run in iOS 8 and earlier, path is the Application Support directory
        // in the local domain. If the directory does not already exist, it is created.
        // For apps that run in iOS 9.0 and later, path is the Application Support directory
        // in the user domain. If the directory does not already exist, it is created.
		private readonly string DatabasePath = Path.Combine(Application.Context.FilesDir.AbsolutePath, "bliss-2.db");
		
        public override ILogger<BlissPlatformService> Logger { get; }

        public AndroidPlatformService(AndroidActivityAccessor activityAccessor, ILogger<BlissPlatformService> logger)
		{
			this.activityAccessor = activityAccessor ?? throw new ArgumentNullException(nameof(activityAccessor));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		/// <summary>
		/// The name comes from the current activity's string resources, so an activity must be
		/// present.
		/// </summary>
		public override string ApplicationName => activityAccessor.CurrentActivity.GetString(Resource.String.application_name);
		public override string ApplicationVersion => GetPackageInfo()?.VersionName;
		/// <summary>
		/// PackageInfoCompat gives the long version code on every API level. With no package info,
		/// the build is an empty string while ApplicationVersion is null.
		/// </summary>
		public override string ApplicationBuild => GetPackageInfo() is PackageInfo pi ? PackageInfoCompat.GetLongVersionCode(pi).ToString() : "";

		/// <summary>
		/// On the main looper, the function runs inline and any exception propagates straight to
		/// the caller. From any other thread, it is posted to the main activity, and the returned
		/// task completes or faults once it has run.
		/// </summary>
		public override Task<T> RunOnUiThread<T>(Func<T> func)
		{
			if (Looper.MyLooper() == Looper.MainLooper)
			{
				// On the UI thread.
                Logger.LogTrace("Already on the UI thread.");
				return Task.FromResult(func.Invoke());
			}
			else
			{
				// This is the mechanism described in Xamarin documentation
				// https://docs.microsoft.com/en-us/xamarin/ios/app-fundamentals/threading?tabs=windows
				// https://docs.microsoft.com/en-us/xamarin/android/app-fundamentals/threading/part-3-workers-main-thread-communications
                var tcs = new TaskCompletionSource<T>();
                activityAccessor.MainActivity.RunOnUiThread(() =>
                {
                    try
                    {
                        // Exceptions are logged and stored on the task instead of escaping into
                        // the UI thread's message loop.
                        tcs.SetResult(func());
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Unexpected exception executing on UI thread");
                        tcs.SetException(ex);
                    }
                });
				return tcs.Task;
			}
		}

		public override async Task RunOnUiThread(Action action)
		{
			// This is the mechanism described in Xamarin documentation
			// https://docs.microsoft.com/en-us/xamarin/ios/app-fundamentals/threading?tabs=windows
			await RunOnUiThread(() =>
			{
				action();
				// The dummy result lets the action reuse the generic overload's thread check and
				// error handling.
				return 0;
			});
		}

		public override string PlatformLanguage => Locale.Default.ToLanguageTag();
		public override string PlatformTimezone => Java.Util.TimeZone.Default.ID;

		public override void SetKeepScreenOn(bool keepOn)
		{
			Logger.LogTrace("SetKeepScreen: {On}", keepOn);
			// The change is posted to the UI thread, and this method returns without waiting for
			// it.
			var mainActivity = activityAccessor.MainActivity!;
			mainActivity.RunOnUiThread(() =>
			{
				mainActivity.SetKeepScreenOn(keepOn);
			});
		}

		// Database
		public override void ClearDatabase()
		{
            Logger.LogTrace("Clearing database {Path}", DatabasePath);
            var assets = activityAccessor.MainActivity.Assets;
            
			// Only the file named clear.sql is taken from the sql folder; SingleOrDefault yields
			// null when that file is absent.
			var sqlFilenames = assets.List("sql");

            var clearScriptFilename = sqlFilenames.Where(filename => filename == "clear.sql").SingleOrDefault();

            // The script text is not read here; it is read from the asset only when the database
            // code calls ReadAllTextAsync.
            var clearScript = new DatabaseScript
            {
                Name = clearScriptFilename,
                ReadAllTextAsync = async () =>
                {
                    using var stream = assets.Open("sql/" + clearScriptFilename);
                    using var reader = new StreamReader(stream);
                    return await reader.ReadToEndAsync();
                },
            };

			if (File.Exists(DatabasePath))
			{
				// Clearing runs in the background and is not awaited, so this method returns
				// before the database is cleared and the caller never sees a failure. When the
				// file does not exist, clearing is skipped.
				Task.Run(async () => await Database.ClearDatabase(null, DatabasePath, clearScript));
			}
		}

		public override void EnsureDatabaseExists()
		{
			Logger.LogTrace("Ensuring that database exists.");
			var assets = activityAccessor.MainActivity.Assets;

            // Process any loose schema-update files in assets, in addition to the one actual Gluon-generated db file.
            var assetNames = assets.List("");
			// The bundled clean database is copied only when no file exists at the database path
			// yet, so existing data is never overwritten by the asset.
			if (assetNames.Contains("bliss-clean.db") 
			    && !File.Exists(DatabasePath))
			{
				using var assetStream = assets.Open("bliss-clean.db");
				using var destinationStream = File.OpenWrite(DatabasePath);
				assetStream.CopyTo(destinationStream);
			}

			var sqlFilenames = assets.List("sql");
			// Every file in sql except clear.sql is passed on as an upgrade script, in the order
			// the asset listing returns them.
			var upgrades = sqlFilenames.Where(filename => filename != "clear.sql");

			Func<string, DatabaseScript> createDatabaseScript = x => new DatabaseScript
			{
                Name = x,
				ReadAllTextAsync = async () =>
				{
					using var stream = assets.Open("sql/" + x);
					using var reader = new StreamReader(stream);
					return await reader.ReadToEndAsync();
				},
			};

			var dbPath = DatabasePath;
			// Unlike clearing, this blocks until the upgrade finishes, and a failure surfaces here
			// wrapped in an AggregateException.
			Task.Run(async () => await Database.EnsureDatabaseExists(null, dbPath, upgrades.Select(createDatabaseScript))).Wait();
		}

		// Store actions and commits
		public override void RequestUIRefresh(object token)
		{
			Logger.LogTrace("Requesting UI refresh.");
			// A refresh reaches the front end as the store action platformUpdate, with the token
			// as its payload.
			StoreAction("platformUpdate", token);
		}

		public override void StoreCommit(string mutation, object data)
		{
			var activity = activityAccessor.MainActivity;
            
            if (activity is not null)
			{
				// Data is serialized as camelCase JSON, and null becomes the literal null. For
				// mutation "setUser" and data with UserName "a", the script is
				// window.storeCommit('setUser', {"userName":"a"}).
				var dataString = data == null ? "null" : JsonConvert.SerializeObject(data, new JsonSerializerSettings
				{
					ContractResolver = new CamelCasePropertyNamesContractResolver()
				}) ?? "";
				Logger.LogTrace("Store commit: {Mutation} {Data}", mutation, dataString);
				var script = $"window.storeCommit('{mutation}', {dataString})";
				// A false result is only logged; the commit is not retried.
				if (!activity.EvaluateJavascript(script))
				{
					Logger.LogWarning("Error while evaluating javascript: {Command}", script);
				}
			}
			else
			{
                // With no main activity, the commit is dropped after a warning.
                Logger.LogWarning("Cannot execute store commit because MainActivity is null");
            }
		}

		public override void StoreAction(string action, object? data)
		{
			var activity = activityAccessor.MainActivity;
            
            if (activity is not null)
			{
				// This uses the same serialization as StoreCommit but calls window.storeAction.
				var dataString = data == null ? "null" : JsonConvert.SerializeObject(data, new JsonSerializerSettings
				{
					ContractResolver = new CamelCasePropertyNamesContractResolver()
				}) ?? "";
				Logger.LogTrace("Store action: {Action} {Data}", action, dataString);
				var script = $"window.storeAction('{action}', {dataString})";
				if (!activity.EvaluateJavascript(script))
				{
					Logger.LogWarning("Error while evaluating javascript: {Command}", script);
				}
			}
			else
			{
                Logger.LogWarning("Cannot execute store action because MainActivity is null");
            }
		}

		// Preferences
		public override void SetPreference(string key, string value) => Preferences.Set(key, value);
		/// <summary>
		/// A key that was never set returns null.
		/// </summary>
		public override string GetPreference(string key) => Preferences.Get(key, null);

		// Internals
		private PackageInfo? GetPackageInfo()
		{
			PackageInfo? packageInfo = null;

			// Only an activity of type MainActivity is queried; in any other case, the metadata
			// properties above get no package info.
			if (activityAccessor.MainActivity is MainActivity mainActivity)
			{
                packageInfo = mainActivity.PackageManager.GetPackageInfo(mainActivity.PackageName, 0);
			}

			return packageInfo;
		}

		public override Task OpenUrlInBrowser(string url)
        {
            // The URL goes to the system as a view intent, and the returned task is already
            // complete once the intent has been started.
            var uri = Uri.Parse(url);
            var browserIntent = new Intent(Intent.ActionView, uri);
            activityAccessor.MainActivity.StartActivity(browserIntent);
            return Task.CompletedTask;
        }
	}
}
