/*
 * Exercises CommonDatabase against a real SQLite file that each test instance creates and then
 * deletes. The constructor builds a service provider, opens one scope, creates the tables with raw
 * DDL through that scope's DatabaseContext, and only then resolves CommonDatabase from the same
 * scope. Dispose releases the scope, the provider and the pooled connections before it deletes the
 * file. Each test writes rows through CommonDatabase and reads them back through its list and load
 * methods, so the hand-written table columns must match what its mapping expects.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GarlaVia;
using GarlaVia.Mobile.Model;
using Gluon;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GarlaVia.Mobile.Tests
{
	public class CommonDatabaseTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance of the class for each test, so the Guid gives every test
		/// its own database file and no rows carry over between tests.
		/// </summary>
		readonly string path = Path.Combine(Path.GetTempPath(), "garlavia-" + Guid.NewGuid() + ".db");
		readonly ServiceProvider services;
		readonly IServiceScope scope;
		readonly CommonDatabase db;

		public CommonDatabaseTests()
		{
			services = new ServiceCollection()
				.AddDatabaseContext(o => o.AddModel<GarlaViaModel>(m => m.ConfigureEntities()).UseSqlite("Filename=" + path))
				.AddScoped<CommonDatabase>()
				.BuildServiceProvider();
			scope = services.CreateScope();
			var context = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
			// The tables are created by hand with the column names the entity mapping reads. The
			// index column is bracketed because INDEX is an SQL keyword.
			foreach (var ddl in new[]
			{
				"CREATE TABLE keys (_id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER, type TEXT, handle TEXT, device_handle TEXT, device_button_handle TEXT, virtual_button_handle TEXT, scenario_handle TEXT, pin TEXT, secret BLOB, counter INTEGER, last_save TEXT, is_cloud INTEGER, channel INTEGER, button INTEGER, [index] INTEGER)",
				"CREATE TABLE device_buttons (_id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER, type TEXT, handle TEXT, plant_handle TEXT, name TEXT, data TEXT, last_save TEXT, is_cloud INTEGER)",
				"CREATE TABLE plant_settings (_id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER, plant_handle TEXT, name TEXT, icon TEXT)",
				"CREATE TABLE devices (handle TEXT, plant_handle TEXT)",
				"CREATE TABLE virtual_buttons (_id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER, type TEXT, handle TEXT, plant_handle TEXT, name TEXT, secret BLOB, counter INTEGER, last_save TEXT, is_cloud INTEGER)",
				"CREATE TABLE remotes (_id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER, handle TEXT, device_handle TEXT, device_channel INTEGER, channels_count INTEGER, buttons_count INTEGER, virtual_button_handle TEXT, name1 TEXT, icon1 TEXT, name2 TEXT, icon2 TEXT)",
				"CREATE TABLE plants_shared (_id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER, handle TEXT, plant_handle TEXT, plant_name TEXT, plant_type TEXT, sender_user_id INTEGER, sender_full_name TEXT, sender_email TEXT, recipient_given_name TEXT, recipient_last_name TEXT, recipient_email TEXT, has_pin INTEGER, show_in_home INTEGER, salt TEXT, data TEXT, home_settings TEXT, shared_on TEXT, accepted_on TEXT, rejected_on TEXT, status TEXT, sender_role TEXT, recipient_role TEXT)",
			})
			{
				// A constructor cannot await, so each statement is waited on in turn. A failing
				// statement surfaces here as an AggregateException, and the test never runs.
				context.ExecuteNonQueryAsync(ddl).Wait();
			}
			db = scope.ServiceProvider.GetRequiredService<CommonDatabase>();
		}

		public void Dispose()
		{
			scope.Dispose();
			services.Dispose();
			// A pooled SQLite connection can keep the file open after the provider is disposed, so
			// the pools are cleared first to let File.Delete remove the file.
			Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
			File.Delete(path);
		}

		[Fact]
		public async Task KeyStoreFindsTheMasterKeyAndAdvancesItsCounter()
		{
			var keys = new KeyStore(db);
			// A slave key for the same device is created first, so HasMasterKey has to tell keys
			// apart by their type and not only by their device handle.
			await db.CreateRandomKey("dev-1", KeyType.Slave, k => k.Index = 0);
			Assert.False(await keys.HasMasterKey("dev-1"));

			var master = await db.CreateRandomKey("dev-1", KeyType.Master, k => k.Index = 0);
			var loaded = await keys.LoadDeviceMasterKey("dev-1");
			Assert.Equal(master.Secret, loaded.Secret);

			// Two calls with the same argument return 0 and then 0x81, and the stored counter ends
			// at 0x82, one past the last value returned.
			Assert.Equal(0, await keys.UpdateKeyCounter(loaded, 0));
			Assert.Equal(0x81, await keys.UpdateKeyCounter(loaded, 0));
			Assert.Equal(0x82, (await db.LoadKey(master.Id)).Counter);
		}

		[Fact]
		public async Task PlantRowsReadBackFromTheirMappedTables()
		{
			await db.CreatePlantSettings("plant-1");
			Assert.NotNull(await db.LoadPlantSettings("plant-1"));

			var shared = await db.CreatePlantShared("share-1", "plant-1");
			Assert.Equal("share-1", (await db.LoadPlantShared(shared.Id)).Handle);

			var button = await db.CreateDeviceButton("plant-1", "button-1");
			await db.CreateKey("k1", KeyType.FinderButton, new byte[16], k => k.DeviceButtonHandle = "button-1");
			await db.CreateKey("k2", KeyType.FinderButton, new byte[16], k => k.DeviceButtonHandle = "button-1");
			// Both keys name button-1 through DeviceButtonHandle, and the single listed button
			// reports them as a DeviceCount of 2.
			Assert.Equal(2, Assert.Single(await db.ListDeviceButtonsByPlant("plant-1")).DeviceCount);
		}

		[Fact]
		public async Task DeleteRemotesRemovesThoseOfThePlantsVirtualButtons()
		{
			// The remote reaches the plant only through its virtual button, so listing and
			// deleting by plant both have to follow that link.
			await db.CreateVirtualButton("plant-1", "vb-1");
			await db.CreateRemoteForVirtualButton("vb-1");
			Assert.Single(await db.ListRemotesByPlant("plant-1"));

			await db.DeleteRemotes("plant-1");
			Assert.Empty(await db.ListRemotesByPlant("plant-1"));
		}
	}
}
