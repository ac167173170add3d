/*
 * Drives MSSQLDataAccess with DataTables. TableAccess registers commands under enum keys, GetTable
 * reads rows and takes its primary key from the command, and UpdateTable writes changes back. A
 * key may hold only a SELECT with a key column, or full insert, update and delete text with
 * parameters. When a save finds its row changed since it was read, a concurrency handler's
 * decision is applied. Each test starts from a fresh j3_items holding one, two and three under ids
 * 1 to 3.
 */
using System;
using System.Data;
using System.Linq;
using Velletec.Library.DataAccess.MSSQL;
using Xunit;

namespace Velletec.Library.DataAccess.Tests
{
	// J3: DataTables read, refilled and saved back, with concurrency conflicts.
	public class TableTests : IDisposable
	{
		public enum Keys { All, Small, Custom, WrongKey, Blind }
		public enum Params { Id, Name, Amount, OldName, Limit, overwrite }

		class TableAccess : MSSQLDataAccess
		{
			public TableAccess()
			{
				Configuration = TestServer.Config();
				Commands.Set(Keys.All, "SELECT Id, Name, Amount FROM j3_items ORDER BY Id");
				// Naming the key column lets GetTable set the table's primary key, which the
				// tests' Rows.Find calls need.
				Commands[Keys.All].PrimaryKeyColumnName = "Id";
				Commands.Set(Keys.Small, "SELECT Id, Name, Amount FROM j3_items WHERE Amount < @Limit", ParameterCollection.Empty);
				// With Limit 25, only amounts below 25 come back.
				Commands[Keys.Small].Parameters.Set(Params.Limit, 25);
				Commands.Set(Keys.WrongKey, "SELECT Id, Name FROM j3_items");
				// Missing is not among the selected columns, so GetTable with this key throws.
				Commands[Keys.WrongKey].PrimaryKeyColumnName = "Missing";

				CommandDefinition custom = new CommandDefinition("SELECT Id, Name, Amount FROM j3_items ORDER BY Id",
					"INSERT INTO j3_items (Id, Name, Amount) VALUES (@Id, @Name, @Amount)",
					"UPDATE j3_items SET Name = @Name WHERE Id = @Id AND (@overwrite = CAST(1 AS bit) OR Name = @OldName)",
					"DELETE FROM j3_items WHERE Id = @Id AND (@overwrite = CAST(1 AS bit) OR Name = @OldName)");
				custom.InsertParameters.Set(Params.Id, DbType.Int32, "Id");
				custom.InsertParameters.Set(Params.Name, DbType.String, "Name");
				custom.InsertParameters.Set(Params.Amount, DbType.Int32, "Amount");
				custom.UpdateParameters.Set(Params.Id, DbType.Int32, "Id");
				custom.UpdateParameters.Set(Params.Name, DbType.String, "Name");
				// OldName takes the row's original Name, so the WHERE clause matches only if
				// nobody changed the row since it was read.
				custom.UpdateParameters.Set(Params.OldName, DbType.String, "Name");
				custom.UpdateParameters[Params.OldName].SourceVersion = DataRowVersion.Original;
				// overwrite defaults to false, which makes the save optimistic. The conflict test
				// shows an Overwrite decision succeeding with this command, while Blind, which
				// lacks the parameter, fails.
				custom.UpdateParameters.Set(Params.overwrite, false, DbType.Boolean);
				custom.DeleteParameters.Set(Params.Id, DbType.Int32, "Id");
				custom.DeleteParameters.Set(Params.OldName, DbType.String, "Name");
				custom.DeleteParameters[Params.OldName].SourceVersion = DataRowVersion.Original;
				custom.DeleteParameters.Set(Params.overwrite, false, DbType.Boolean);
				Commands.Set(Keys.Custom, custom);

				// A custom update that can't be forced: it has no @overwrite parameter.
				CommandDefinition blind = new CommandDefinition("SELECT Id, Name, Amount FROM j3_items ORDER BY Id", null,
					"UPDATE j3_items SET Name = @Name WHERE Id = @Id AND Name = @OldName", null);
				blind.UpdateParameters.Set(Params.Id, DbType.Int32, "Id");
				blind.UpdateParameters.Set(Params.Name, DbType.String, "Name");
				blind.UpdateParameters.Set(Params.OldName, DbType.String, "Name");
				blind.UpdateParameters[Params.OldName].SourceVersion = DataRowVersion.Original;
				Commands.Set(Keys.Blind, blind);
			}
		}

		readonly TableAccess access = new TableAccess();

		public TableTests()
		{
			TestServer.Run("DROP TABLE IF EXISTS j3_items");
			TestServer.Run("CREATE TABLE j3_items (Id int NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Amount int NULL)");
			TestServer.Run("INSERT INTO j3_items VALUES (@p0, @p1, @p2), (@p3, @p4, @p5), (@p6, @p7, @p8)", 1, "one", 10, 2, "two", 20, 3, "three", 30);
		}

		public void Dispose()
		{
			// GlobalStaticTransaction is static, so clearing it keeps a transaction left by one
			// test from reaching the next.
			AbstractDataAccess.GlobalStaticTransaction = null;
		}

		static string Names()
		{
			// Returns the names in Id order, for example "one,two,three" on a fresh table.
			return (string)TestServer.Run("SELECT string_agg(Name, @p0 ORDER BY Id) FROM j3_items", ",");
		}

		[Fact]
		public void Tables_AreReadRefilledAndSaved()
		{
			DataTable empty = access.GetEmptyTable(Keys.All);
			Assert.Equal(new[] { "Id", "Name", "Amount" }, empty.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
			Assert.Empty(empty.Rows);

			DataTable table = access.GetTable(Keys.All);
			Assert.Equal(3, table.Rows.Count);
			Assert.Equal("Id", table.PrimaryKey.Single().ColumnName);

			table.Rows.Find(2)["Name"] = "TWO";
			table.Rows.Find(3).Delete();
			table.Rows.Add(4, "four", 40);
			// One update, one delete and one insert make 3 rows.
			Assert.Equal(3, access.UpdateTable(table));
			Assert.Equal("one,TWO,four", Names());

			TestServer.Run("INSERT INTO j3_items VALUES (@p0, @p1, @p2)", 5, "five", 5);
			// Fill adds the new row 5 to the three already held.
			access.Fill(table);
			Assert.Equal(4, table.Rows.Count);
			TestServer.Run("DELETE FROM j3_items WHERE Id = @p0", 1);
			// Refill replaces the contents, so the row 1 deleted outside the table disappears,
			// leaving 2, 4 and 5.
			access.Refill(table);
			Assert.Equal(3, table.Rows.Count);
			// Refilling through Small checks amounts 20, 40 and 5 against the limit 25, which
			// keeps ids 2 and 5.
			access.Refill(table, Keys.Small);
			Assert.Equal(new[] { 2, 5 }, table.Rows.Cast<DataRow>().Select(r => (int)r["Id"]).OrderBy(i => i));
		}

		[Fact]
		public void CustomCommands_SaveWithTheirParameters()
		{
			DataTable table = access.GetTable(Keys.Custom);
			table.Rows.Cast<DataRow>().Single(r => (int)r["Id"] == 1)["Name"] = "ONE";
			table.Rows.Cast<DataRow>().Single(r => (int)r["Id"] == 2).Delete();
			table.Rows.Add(7, "seven", 70);
			access.UpdateTable(table, true);
			Assert.Equal("ONE,three,seven", Names());
			// Rows are marked Unchanged after the save.
			Assert.Equal(DataRowState.Unchanged, table.Rows[0].RowState);
		}

		[Fact]
		public void TablesNotFromGetTable_OrAMissingKeyColumn_Throw()
		{
			// Tables made directly instead of by GetTable are refused by UpdateTable, Fill and
			// Refill alike.
			Assert.Throws<DataAccessException>(() => access.UpdateTable(new DataTable()));
			Assert.Throws<DataAccessException>(() => access.Fill(new DataTable()));
			Assert.Throws<DataAccessException>(() => access.Refill(new DataTable()));
			Assert.Throws<DataAccessException>(() => access.GetTable(Keys.WrongKey));
		}

		/// <summary>Two tables read from the same rows: the first save wins, the second conflicts.</summary>
		DataTable Conflict(Keys key, string firstName = "first")
		{
			DataTable first = access.GetTable(key);
			DataTable second = access.GetTable(key);
			first.Rows[0]["Name"] = firstName;
			// first saves at once, so second's original Name for row 0 no longer matches the
			// database.
			access.UpdateTable(first);
			second.Rows[0]["Name"] = "second";
			return second;
		}

		[Fact]
		public void Conflicts_FollowTheHandlersDecision()
		{
			ConcurrencyExceptionEventArgs.Decisions decision = ConcurrencyExceptionEventArgs.Decisions.Overwrite;
			// The handler reads decision only when a conflict fires, so changing the local between
			// calls changes its answer.
			ConcurrencyExceptionEventHandler handler = (sender, args) => args.Decision = decision;
			ConcurrencyExceptionHandler.Instance.ConcurrencyOccured += handler;
			try
			{
				access.UpdateTable(Conflict(Keys.All));
				Assert.Equal("second,two,three", Names());

				// A row saved before the conflicting one is not sent again.
				DataTable withNewRow = Conflict(Keys.All);
				withNewRow.Rows[0]["Name"] = "again";
				DataRow nine = withNewRow.NewRow();
				nine.ItemArray = new object[] { 9, "nine", 90 };
				withNewRow.Rows.InsertAt(nine, 0);
				access.UpdateTable(withNewRow);
				// Nine went in once, since sending it again would have broken the primary key on
				// Id 9.
				Assert.Equal("again,two,three,nine", Names());
				// Removing nine restores three rows for the Names checks that follow.
				TestServer.Run("DELETE FROM j3_items WHERE Id = @p0", 9);

				decision = ConcurrencyExceptionEventArgs.Decisions.Discard;
				access.UpdateTable(Conflict(Keys.All));
				// Discard keeps the value that first saved.
				Assert.Equal("first,two,three", Names());

				decision = ConcurrencyExceptionEventArgs.Decisions.Overwrite;
				// The custom command honors Overwrite too, replacing custom with second.
				access.UpdateTable(Conflict(Keys.Custom, "custom"));
				Assert.Equal("second,two,three", Names());

				Assert.Throws<DataAccessException>(() => access.UpdateTable(Conflict(Keys.Blind, "blind")));
				// After the failed Blind save, Commit is expected to throw TransactionException.
				Assert.Throws<TransactionException>(() => access.Commit());
			}
			finally
			{
				ConcurrencyExceptionHandler.Instance.ConcurrencyOccured -= handler;
			}
			// With no handler attached, a conflict throws and the database keeps the first table's
			// value.
			Assert.Throws<DataAccessException>(() => access.UpdateTable(Conflict(Keys.All, "unhandled")));
			Assert.Equal("unhandled,two,three", Names());
		}

		[Fact]
		public void SavingOneTableTwiceInATransaction_Throws()
		{
			DataTable table = access.GetTable(Keys.All);
			access.BeginTransaction();
			table.Rows[0]["Name"] = "changed";
			access.UpdateTable(table);
			// Inside a transaction a table may be saved only once. The second attempt throws, but
			// the first change still commits.
			Assert.Throws<TransactionException>(() => access.UpdateTable(table));
			Assert.True(access.Commit());
			Assert.Equal("changed,two,three", Names());
		}
	}
}
