/*
 * Tests a DatabaseContext backed by a SQLite file under the temp folder, mapped through
 * NotesModel. xUnit creates a new class instance for each test, so every test gets its own file,
 * service provider and scope, and starts with empty notes and readings tables. Dispose releases
 * the scope and provider first, then the connection pools, and only then deletes the file. The
 * tests cover generated keys with load, update and delete, positional parameters in raw SQL,
 * transactions, LINQ filters, culture-independent decimals, chars left unset, and configuring
 * inherited properties.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gluon;
using Gluon.Model;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Gluon.Tests
{
	/// <summary>
	/// Mapped by NotesModel to the notes table with lower-case column names; Id is nullable and
	/// backend-generated, so the tests read it back after an insert.
	/// </summary>
	public class Note
	{
		public long? Id { get; set; }
		public string Text { get; set; }
		public bool Done { get; set; }
	}

	/// <summary>
	/// Only the table name and key are configured, so the columns keep the property names the
	/// constructor uses (Id, Value, Mark); Value lives in a TEXT column.
	/// </summary>
	public class Reading
	{
		public long? Id { get; set; }
		public decimal Value { get; set; }
		public char Mark { get; set; }
	}

	public class Entry
	{
		public long? Id { get; set; }
		public virtual string Tag { get; set; }
	}

	/// <summary>
	/// Id is inherited from Entry and Tag overrides it, which lets the builder test check that both
	/// are found on the derived type and that Tag is counted once.
	/// </summary>
	public class TaggedEntry : Entry
	{
		public override string Tag { get; set; }
	}

	public class NotesModel : ModelBuilder
	{
		/// <summary>
		/// Returns this so the AddModel callback can chain off the configured model.
		/// </summary>
		public NotesModel ConfigureEntities()
		{
			ConfigureEntity<Note>(b =>
			{
				b.BackendName("notes").PrimaryKey(x => x.Id);
				b.Property(x => x.Id).BackendName("id").BackendGenerated();
				b.Property(x => x.Text).BackendName("text");
				b.Property(x => x.Done).BackendName("done");
			});
			ConfigureEntity<Reading>(b => b.BackendName("readings").PrimaryKey(x => x.Id).Property(x => x.Id).BackendGenerated());
			return this;
		}
	}

	public class SqliteContextTests : IDisposable
	{
		readonly string path = Path.Combine(Path.GetTempPath(), "gluon-" + Guid.NewGuid() + ".db");
		readonly ServiceProvider services;
		readonly IServiceScope scope;
		readonly DatabaseContext db;

		public SqliteContextTests()
		{
			services = new ServiceCollection()
				.AddDatabaseContext(o => o.AddModel<NotesModel>(m => m.ConfigureEntities()).UseSqlite("Filename=" + path))
				.BuildServiceProvider();
			scope = services.CreateScope();
			db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
			// Wait() because a constructor cannot await; AUTOINCREMENT on a fresh table is why the
			// tests expect the first keys to be 1 and 2.
			db.ExecuteNonQueryAsync("CREATE TABLE notes (id INTEGER PRIMARY KEY AUTOINCREMENT, text TEXT, done INTEGER NOT NULL)").Wait();
			db.ExecuteNonQueryAsync("CREATE TABLE readings (Id INTEGER PRIMARY KEY AUTOINCREMENT, Value TEXT NOT NULL, Mark TEXT)").Wait();
		}

		public void Dispose()
		{
			scope.Dispose();
			services.Dispose();
			// Pooled connections can still hold the file open, so the pools are cleared before the
			// file is deleted.
			Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
			File.Delete(path);
		}

		[Fact]
		public async Task InsertReadsBackGeneratedKeyThenLoadUpdateDelete()
		{
			var first = new Note { Text = "a" };
			var second = new Note { Text = "b" };
			await db.InsertAsync(first);
			await db.InsertAsync(second);
			Assert.Equal(1, first.Id);
			Assert.Equal(2, second.Id);

			second.Text = "changed";
			second.Done = true;
			// UpdateAsync and DeleteAsync return the affected row count, so 1 means exactly the
			// keyed row changed.
			Assert.Equal(1, await db.UpdateAsync(second));
			var loaded = await db.LoadAsync<Note>(2L);
			Assert.Equal("changed", loaded.Text);
			Assert.True(loaded.Done);

			Assert.Equal(1, await db.DeleteAsync(first));
			Assert.Null(await db.LoadAsync<Note>(1L));
		}

		[Fact]
		public async Task RawSqlTakesPositionalParameters()
		{
			// The placeholders become parameters rather than spliced text, so the apostrophe in
			// "it's" needs no escaping; {1} is used in both rows, and two rows are inserted.
			Assert.Equal(2, await db.ExecuteNonQueryAsync("INSERT INTO notes (text, done) VALUES ({0}, {1}), ({2}, {1})", "it's", true, "x"));

			var notes = (await db.ExecuteQueryAsync<Note>("SELECT * FROM notes WHERE done = {0} AND text = {1}", true, "it's")).ToList();
			Assert.Equal("it's", Assert.Single(notes).Text);
			// {0} appears twice with one argument; SQLite's COUNT comes back as a long, hence 1L.
			Assert.Equal(1L, await db.ExecuteScalarAsync("SELECT COUNT(*) FROM notes WHERE ({0} IS NULL OR text = {0})", "x"));
			Assert.Equal(new[] { "it's", "x" }, await db.ExecuteQueryAsync<string>("SELECT text FROM notes ORDER BY text"));
		}

		[Fact]
		public async Task TransactionCommitsOrRollsBack()
		{
			db.BeginTransaction();
			await db.InsertAsync(new Note { Text = "kept" });
			db.Commit();

			db.BeginTransaction();
			await db.InsertAsync(new Note { Text = "dropped" });
			db.Rollback();

			Assert.Equal(new[] { "kept" }, await db.ExecuteQueryAsync<string>("SELECT text FROM notes"));
		}

		/// <summary>
		/// A call cancelled before it has the connection, and an outermost begin that the backend
		/// refuses, leave the context as they found it: the next begin opens a real transaction.
		/// </summary>
		[Fact]
		public async Task CancelledOrRefusedCallLeavesTheContextUsable()
		{
			// A token that is already cancelled must fail the load, and SQLite must refuse Chaos
			// isolation with an ArgumentException.
			await Assert.ThrowsAnyAsync<OperationCanceledException>(() => db.LoadAsync<Note>(1L, new CancellationToken(true)));
			Assert.ThrowsAny<ArgumentException>(() => db.BeginTransaction(IsolationLevel.Chaos));

			Assert.NotNull(db.BeginTransaction());
			await db.InsertAsync(new Note { Text = "dropped" });
			db.Rollback();
			// An empty table shows that the insert belonged to the transaction opened just before
			// and was rolled back.
			Assert.Empty(await db.ExecuteQueryAsync<string>("SELECT text FROM notes"));
		}

		[Fact]
		public async Task LinqWhereOnEquality()
		{
			await db.InsertAsync(new Note { Text = "a" });
			await db.InsertAsync(new Note { Text = "b" });

			var found = db.Query<Note>().Where(x => x.Text == "b").ToList();
			// "b" was inserted second, so its generated key is 2.
			Assert.Equal(2, Assert.Single(found).Id);
		}

		[Fact]
		public async Task DecimalReadsBackUnderCommaDecimalCulture()
		{
			var culture = CultureInfo.CurrentCulture;
			// de-DE uses a comma as its decimal separator, so 1.5 would be written or parsed as
			// "1,5" by any conversion that followed the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var reading = new Reading { Value = 1.5m, Mark = 'x' };
				await db.InsertAsync(reading);
				Assert.Equal(1.5m, (await db.LoadAsync<Reading>(reading.Id)).Value);
			}
			finally
			{
				// Restored in finally so the changed culture does not leak into later tests on the
				// same thread.
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public async Task UnsetCharIsStoredAsNull()
		{
			// Mark is left at '\0'; the test expects a NULL in the column and '\0' again when the
			// row is loaded.
			var reading = new Reading { Value = 1m };
			await db.InsertAsync(reading);
			Assert.Equal(1L, await db.ExecuteScalarAsync("SELECT COUNT(*) FROM readings WHERE Mark IS NULL"));
			Assert.Equal('\0', (await db.LoadAsync<Reading>(reading.Id)).Mark);
		}

		[Fact]
		public void InheritedPropertiesCanBeConfigured()
		{
			var builder = new MetaEntityBuilder<TaggedEntry>().PrimaryKey(x => x.Id);
			builder.Property(x => x.Tag).BackendName("tag");
			// The builder is used without a ModelBuilder, so the SQLite property adapters have to
			// be handed to Build directly.
			var entity = builder.Build(new ModelBuildOptions { PropertyAdapterRepository = Gluon.Sqlite.SqlitePropertyAdapterRepository.CreateDefaultPropertyAdapterRepository() });

			Assert.Equal("Id", Assert.Single(entity.PrimaryKey.Properties).Name);
			// Id has no backend name and keeps the property name, while Tag maps to "tag"; exactly
			// two entries means the overridden Tag appears only once.
			Assert.Equal(new[] { "Id", "tag" }, entity.Properties.Select(x => x.BackendName).OrderBy(x => x));
		}

		[Fact]
		public async Task LinqWhereCombinesConditionsWithAndAlsoOrElse()
		{
			await db.InsertAsync(new Note { Text = "a", Done = true });
			await db.InsertAsync(new Note { Text = "b" });
			await db.InsertAsync(new Note { Text = "c" });

			// Only "b" matches: "a" is excluded by Done, and "c" by its text.
			var found = db.Query<Note>().Where(x => (x.Text == "a" || x.Text == "b") && !x.Done).ToList();
			Assert.Equal("b", Assert.Single(found).Text);
		}
	}
}
