/*
 * Exercises database creation and the script-driven updater against a live SQL Server reached
 * through TestServer. The creator tests make, inspect and drop databases, including a forced drop
 * while another session holds an open transaction. The updater tests give each test a fresh temp
 * folder of zipped scripts and a recreated j9_db. They then run DBUpdater through a
 * ZipFilesProvider pointed at that folder. Results are read back from AppProperty rows and from
 * the j9_log table that the scripts create, so each assertion checks what reached the database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Velletec.Library.DataAccess.DBUpdater;
using Velletec.Library.DataAccess.DBUpdater.MSSQL;
using Velletec.Library.DataAccess.DBUpdater.Providers;
using Xunit;

namespace Velletec.Library.DataAccess.Tests
{
	// J8: databases created, checked and dropped.
	public class DatabaseCreatorTests
	{
		static readonly string Host = TestServer.Host, Login = TestServer.Login, Password = TestServer.Password;

		/// <summary>
		/// Passes true for a forced drop, which the second test shows ends other sessions, so
		/// leftovers from an earlier run never block CreateDatabase.
		/// </summary>
		static void DropIfExists(string name)
		{
			if (MSSQLDBCreator.DatabaseExists(Host, Login, Password, name))
			{
				MSSQLDBCreator.DropDatabase(Host, Login, Password, name, true);
			}
		}

		static object Property(string database, string name)
		{
			return TestServer.RunIn(database, "SELECT app_PropertyValue FROM AppProperty WHERE app_PropertyName = @p0", name);
		}

		[Fact]
		public void Databases_AreCreatedCheckedAndDropped()
		{
			// Clearing all three names first keeps a database left by a failed run from breaking
			// the creations below.
			DropIfExists("j8_plain");
			DropIfExists("j8_app");
			DropIfExists("j8_other");
			Assert.False(MSSQLDBCreator.DatabaseExists(Host, Login, Password, "j8_plain"));

			MSSQLDBCreator.CreateDatabase(Host, Login, Password, "j8_plain");
			Assert.True(MSSQLDBCreator.DatabaseExists(Host, Login, Password, "j8_plain"));
			// The overload without an application name is expected to leave nothing readable here:
			// the AppProperty query throws SqlException.
			Assert.Throws<SqlException>(() => Property("j8_plain", "AppName"));

			MSSQLDBCreator.CreateDatabase(Host, Login, Password, "j8_app", "J8 App");
			// Creating with an application name seeds AppName with it and sets DbVersion and
			// Updating to "0". The updater tests start from these values.
			Assert.Equal("J8 App", Property("j8_app", "AppName"));
			Assert.Equal("0", Property("j8_app", "DbVersion"));
			Assert.Equal("0", Property("j8_app", "Updating"));

			// Gives the same result through the overload that takes a whole connection string
			// instead of host, login and password.
			MSSQLDBCreator.CreateDatabase(TestServer.Config().ConnectionString, "j8_other", "Other");
			Assert.Equal("Other", Property("j8_other", "AppName"));

			foreach (string name in new[] { "j8_plain", "j8_app", "j8_other" })
			{
				// A non-forced drop is enough here, since no other session holds these databases.
				MSSQLDBCreator.DropDatabase(Host, Login, Password, name, false);
				Assert.False(MSSQLDBCreator.DatabaseExists(Host, Login, Password, name));
			}
		}

		[Fact]
		public void ForcedDrop_EndsTheDatabasesOtherSessions()
		{
			DropIfExists("j8_busy");
			MSSQLDBCreator.CreateDatabase(Host, Login, Password, "j8_busy", "Busy");
			using (SqlConnection other = new SqlConnection(DataAccessConfiguration.CreateForMSSQL(Host, Login, Password, "j8_busy").ConnectionString))
			{
				other.Open();
				// The uncommitted UPDATE leaves an open transaction with a modified row, so the
				// database is in use when the drop runs.
				SqlTransaction open = other.BeginTransaction();
				SqlCommand updating = new SqlCommand("UPDATE AppProperty SET app_PropertyValue = @p0 WHERE app_PropertyName = @p1", other, open);
				updating.Parameters.AddWithValue("@p0", "1");
				updating.Parameters.AddWithValue("@p1", "Updating");
				updating.ExecuteNonQuery();

				MSSQLDBCreator.DropDatabase(Host, Login, Password, "j8_busy", true);
				Assert.False(MSSQLDBCreator.DatabaseExists(Host, Login, Password, "j8_busy"));
				// The forced drop ended this session, so any further command on it fails.
				Assert.ThrowsAny<Exception>(() => new SqlCommand("SELECT 1", other, open).ExecuteScalar());
			}
			// Pooled connections to the dropped database are dead, and clearing the pools keeps
			// later tests from drawing one.
			SqlConnection.ClearAllPools();
		}
	}

	// J9: a database updated from zipped scripts.
	public class DBUpdaterTests : IDisposable
	{
		public enum Scripts { Fill }
		const string Database = "j9_db", Application = "J9 App";
		/// <summary>
		/// A GUID in "N" format (32 hex digits, no hyphens) gives each test instance its own
		/// folder, so repeated or parallel runs never share script files.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "j9_" + Guid.NewGuid().ToString("N"));
		readonly ZipFilesProvider provider = new ZipFilesProvider();

		public DBUpdaterTests()
		{
			Directory.CreateDirectory(folder);
			provider.ScriptsFolder = folder;
			// xUnit builds a new instance per test, so every test starts from a recreated j9_db
			// with AppName "J9 App" and DbVersion 0.
			if (MSSQLDBCreator.DatabaseExists(TestServer.Host, TestServer.Login, TestServer.Password, Database))
			{
				MSSQLDBCreator.DropDatabase(TestServer.Host, TestServer.Login, TestServer.Password, Database, true);
			}
			MSSQLDBCreator.CreateDatabase(TestServer.Host, TestServer.Login, TestServer.Password, Database, Application);
			// The forced drop above ends sessions, and clearing the pools discards connections to
			// the old database before the updater opens new ones.
			SqlConnection.ClearAllPools();
			// Start and end run around the numbered scripts, and each numbered script sets
			// DbVersion to its own number. 002 splits its batches with a lowercase, space-padded
			// go, which still counts as a separator.
			Zip("start.script", "PRINT 'starting'");
			Zip("001.script", "CREATE TABLE j9_log (Step nvarchar(20) NULL)\nGO\nINSERT INTO j9_log (Step) VALUES ('one')\nUPDATE AppProperty SET app_PropertyValue = '1' WHERE app_PropertyName = 'DbVersion'");
			Zip("002.script", "INSERT INTO j9_log (Step) VALUES ('two')\n  go  \nUPDATE AppProperty SET app_PropertyValue = '2' WHERE app_PropertyName = 'DbVersion'");
			Zip("end.script", "INSERT INTO j9_log (Step) VALUES ('end')");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Writes one zip holding a single script.sql entry in UTF-8. A null password leaves it
		/// unencrypted, and null text writes a zip with no entries, which the last test expects the
		/// provider to reject.
		/// </summary>
		void Zip(string name, string text, string password = null, string inFolder = null)
		{
			using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(inFolder ?? folder, name))))
			{
				zip.Password = password;
				if (text != null)
				{
					zip.PutNextEntry(new ZipEntry("script.sql"));
					byte[] bytes = Encoding.UTF8.GetBytes(text);
					zip.Write(bytes, 0, bytes.Length);
				}
			}
		}

		/// <summary>
		/// Builds an updater on j9_db with the shared provider. Passing another application name
		/// lets a test check the AppName guard.
		/// </summary>
		DBUpdater.DBUpdater Updater(string application = Application)
		{
			return new DBUpdater.DBUpdater(new DBUpdaterConfiguration
			{
				DataAccessConfiguration = DataAccessConfiguration.CreateForMSSQL(TestServer.Host, TestServer.Login, TestServer.Password, Database),
				ApplicationName = application,
				DbUpdaterProvider = provider
			});
		}

		static object Steps()
		{
			return TestServer.RunIn(Database, "SELECT string_agg(Step, @p0) FROM j9_log", ",");
		}

		static bool LogExists()
		{
			// count(*) comes back as int, hence the cast. A missing j9_log shows that a failed
			// update's CREATE TABLE was undone as well.
			return (int)TestServer.RunIn(Database, "SELECT count(*) FROM information_schema.tables WHERE table_name LIKE @p0", "j9_log") > 0;
		}

		[Fact]
		public void UpdateTo_RunsTheScriptsInOrder()
		{
			DBUpdater.DBUpdater updater = Updater();
			Assert.Equal(0, updater.GetCurrentDBVersion());
			List<long> lines = new List<long>();
			updater.Progress += (sender, args) => { Assert.Equal(9, args.Max); lines.Add(args.Current); };
			updater.UpdateTo(2);
			Assert.Equal(2, updater.GetCurrentDBVersion());
			Assert.Equal("one,two,end", Steps());
			Assert.Equal(new long[] { 1, 3, 5, 7, 8, 9 }, lines);
			Assert.False(updater.IsUpdating());
		}

		[Fact]
		public void Versions_LowerThrowsSameDoesNothingAndUnreachedRollsBack()
		{
			DBUpdater.DBUpdater updater = Updater();
			// This 002 no longer sets DbVersion, so version 2 can't be reached.
			Zip("002.script", "INSERT INTO j9_log (Step) VALUES ('two')");
			Assert.Throws<DBUpdaterException>(() => updater.UpdateTo(2));
			// The throw undoes everything, including 001's table and its DbVersion of 1.
			Assert.Equal(0, updater.GetCurrentDBVersion());
			Assert.False(LogExists());

			updater.UpdateTo(1);
			// Asking for a version below the current 1 throws. Asking for the current one again
			// runs nothing, so the log still holds only one and end.
			Assert.Throws<DBUpdaterException>(() => updater.UpdateTo(0));
			updater.UpdateTo(1);
			Assert.Equal("one,end", Steps());
			// The database's AppName is J9 App, so an updater for another application is refused.
			Assert.Throws<DBUpdaterException>(() => Updater("Another App").GetCurrentDBVersion());
		}

		[Fact]
		public void CancelOrAFailingScript_RollsEverythingBack()
		{
			DBUpdater.DBUpdater updater = Updater();
			// The first report is 1, for start.script. The next one, 3, sets Cancel, which aborts
			// inside 001.
			updater.Progress += (sender, args) => args.Cancel = args.Current >= 2;
			Assert.Throws<DBUpdaterOperationCanceledException>(() => updater.UpdateTo(2));
			Assert.False(LogExists());

			Zip("002.script", "INSERT INTO j9_log (Step) VALUES ('two')\nGO\n\nINSERT INTO j9_log (Step) VALUES ('two')\nINSERT INTO nowhere (Step) VALUES ('x')");
			DBUpdaterException failure = Assert.Throws<DBUpdaterException>(() => Updater().UpdateTo(2));
			Assert.StartsWith("Error in script: 2, in line: 5.", failure.Message);
			Assert.False(LogExists());
			Assert.Equal(0, updater.GetCurrentDBVersion());
		}

		[Fact]
		public void UpdateRunningElsewhere_IsRefused()
		{
			// Marks an update as running, the state another process mid-update would leave.
			TestServer.RunIn(Database, "UPDATE AppProperty SET app_PropertyValue = @p0 WHERE app_PropertyName = @p1", "1", "Updating");
			DBUpdater.DBUpdater updater = Updater();
			Assert.True(updater.IsUpdating());
			Assert.Throws<DBUpdaterException>(() => updater.UpdateTo(2));
			Assert.False(LogExists());
		}

		[Fact]
		public void AsynchronousUpdate_AndCustomScripts()
		{
			DBUpdater.DBUpdater updater = Updater();
			// The Begin/End pair follows the IAsyncResult pattern, and End waits for the
			// background update to finish.
			updater.EndUpdateTo(updater.BeginUpdateTo(1, null, null));
			Assert.Equal(1, updater.GetCurrentDBVersion());

			// The zip is named after the enum member Fill, which is how the custom-script calls
			// find it. Each of the three calls adds one row, whatever the bool argument.
			Zip("Fill.script", "INSERT INTO j9_log (Step) VALUES ('fill')");
			updater.ExecuteScript(Scripts.Fill, false);
			updater.ExecuteScript(Scripts.Fill, true);
			updater.EndExecuteScript(updater.BeginExecuteScript(Scripts.Fill, true, null, null));
			Assert.Equal("one,end,fill,fill,fill", Steps());
		}

		[Fact]
		public void ZipFilesProvider_PasswordPreCommandAndAnotherPath()
		{
			// Only 001 remains, rewritten as a password-protected zip without an INSERT of its
			// own.
			File.Delete(Path.Combine(folder, "start.script"));
			File.Delete(Path.Combine(folder, "end.script"));
			File.Delete(Path.Combine(folder, "002.script"));
			Zip("001.script", "CREATE TABLE j9_log (Step nvarchar(20) NULL)\nGO\nUPDATE AppProperty SET app_PropertyValue = '1' WHERE app_PropertyName = 'DbVersion'", "secret");
			provider.ZipPassword = "secret";
			string elsewhere = Path.Combine(folder, "elsewhere");
			Directory.CreateDirectory(elsewhere);
			Zip("two.zip", "UPDATE AppProperty SET app_PropertyValue = '2' WHERE app_PropertyName = 'DbVersion'", "secret", elsewhere);
			List<int> asked = new List<int>();
			// The handler hears of every zip the provider can't find. It redirects script 2 and
			// leaves the other requests unanswered.
			provider.ZipFileNotFound += (sender, args) =>
			{
				asked.Add(args.ScriptNumber);
				if (args.ScriptNumber == 2) args.ZipFilePath = Path.Combine(elsewhere, "two.zip");
			};
			// The pre-command inserts only once j9_log exists. Two rows from three batches fit one
			// run before each batch: the run before 001's CREATE finds no table, and the runs
			// before the two UPDATEs insert.
			provider.PreCommandText = "IF EXISTS (SELECT * FROM information_schema.tables WHERE table_name LIKE 'j9_log') INSERT INTO j9_log (Step) VALUES ('pre')";

			Updater().UpdateTo(2);
			Assert.Equal("pre,pre", Steps());
			Assert.Contains(2, asked);
			// int.MinValue was asked for the deleted start and end zips. Left unanswered, those
			// requests didn't stop the update.
			Assert.Contains(int.MinValue, asked);
		}

		[Fact]
		public void ZipFilesProvider_MissingNumberedOrEmptyZip_Throws()
		{
			File.Delete(Path.Combine(folder, "002.script"));
			Assert.Throws<ZipFilesProviderException>(() => provider.GetScript(2));
			Assert.Throws<ZipFilesProviderException>(() => Updater().UpdateTo(2));
			// An empty archive fails like a missing one.
			Zip("002.script", null);
			Assert.Throws<ZipFilesProviderException>(() => provider.GetScript(2));
			// No Fill.script exists in this test, so the custom lookup fails too.
			Assert.Throws<ZipFilesProviderException>(() => provider.GetCustomScript(Scripts.Fill));
		}
	}
}
