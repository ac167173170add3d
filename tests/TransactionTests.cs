/*
 * Checks how MSSQL data accesses share and nest transactions, using a j4_rows table that each test
 * recreates and counting rows through TestServer's own connection, outside the transaction under
 * test. Dispose clears the static global transaction so a test that sets it cannot affect later
 * tests.
 */
using System;
using Velletec.Library.DataAccess.MSSQL;
using Xunit;

namespace Velletec.Library.DataAccess.Tests
{
	// J4: nested, shared and global transactions.
	public class TransactionTests : IDisposable
	{
		public enum Keys { Insert }
		public enum Params { Id }

		class RowAccess : MSSQLDataAccess
		{
			public RowAccess()
			{
				Configuration = TestServer.Config();
				Commands.Set(Keys.Insert, "INSERT INTO j4_rows (Id) VALUES (@Id)");
			}

			public void Insert(int id)
			{
				Commands[Keys.Insert].Parameters.SetTemporary(Params.Id, id);
				ExecuteNonQuery(Keys.Insert);
			}
		}

		readonly RowAccess first = new RowAccess();
		readonly RowAccess second = new RowAccess();

		public TransactionTests()
		{
			TestServer.Run("DROP TABLE IF EXISTS j4_rows");
			// Recreating the table means every test starts from a count of zero.
			TestServer.Run("CREATE TABLE j4_rows (Id int NOT NULL)");
		}

		public void Dispose()
		{
			AbstractDataAccess.GlobalStaticTransaction = null;
		}

		static int Count()
		{
			return (int)TestServer.Run("SELECT count(*) FROM j4_rows");
		}

		[Fact]
		public void NestedTransaction_CommitsAtTheOuterLevel()
		{
			first.BeginTransaction();
			first.BeginTransaction();
			first.Insert(1);
			// The inner Commit returns false and writes nothing; only the outermost Commit returns
			// true and makes the row visible.
			Assert.False(first.Commit());
			Assert.Equal(0, Count());
			Assert.True(first.Commit());
			Assert.Equal(1, Count());
			Assert.Null(first.Transaction);
		}

		[Fact]
		public void Rollback_UndoesTheWorkAndThrowsItsReason()
		{
			Exception reason = new InvalidOperationException("reason");
			first.BeginTransaction();
			first.Insert(1);
			// Rollback rethrows the reason it is given; the false argument below undoes the work
			// without throwing.
			Assert.Same(reason, Assert.Throws<InvalidOperationException>(() => first.Rollback(reason)));
			Assert.Equal(0, Count());

			first.BeginTransaction();
			first.Insert(2);
			first.Rollback(reason, false);
			Assert.Equal(0, Count());
		}

		[Fact]
		public void SharedTransaction_SpansDataAccesses()
		{
			// BeginTransaction returns the transaction it opened, so second joins first's
			// transaction and its own begin and commit only nest inside it.
			second.Transaction = first.BeginTransaction();
			second.BeginTransaction();
			second.Insert(2);
			Assert.False(second.Commit());
			first.Insert(1);
			Assert.True(first.Commit());
			Assert.Equal(2, Count());
			Assert.Null(second.Transaction);

			// A RowAccess created after this picks up the global transaction, so rolling back
			// through third also discards second's row 4 and clears the global.
			AbstractDataAccess.GlobalStaticTransaction = first.BeginTransaction();
			RowAccess third = new RowAccess();
			third.Insert(3);
			second.Insert(4);
			Assert.Same(first.Transaction, third.Transaction);
			third.Rollback(new Exception(), false);
			Assert.Equal(2, Count());
			Assert.Null(AbstractDataAccess.GlobalStaticTransaction);
		}

		[Fact]
		public void NoOrAnotherLiveTransaction_Throws()
		{
			Assert.Throws<TransactionException>(() => first.Commit());
			Assert.Throws<TransactionException>(() => first.Rollback(new Exception()));

			Transaction one = first.BeginTransaction();
			Transaction two = second.BeginTransaction();
			try
			{
				// Replacing a live transaction with a different one throws.
				Assert.Throws<TransactionException>(() => first.Transaction = two);
				AbstractDataAccess.GlobalStaticTransaction = one;
				Assert.Throws<TransactionException>(() => AbstractDataAccess.GlobalStaticTransaction = two);
			}
			finally
			{
				// A null reason with false closes both transactions without throwing.
				first.Rollback(null, false);
				second.Rollback(null, false);
			}
		}
	}
}
