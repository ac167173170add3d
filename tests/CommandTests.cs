/*
 * Runs MSSQLDataAccess against the test server: ItemAccess registers SQL under Keys values in
 * Commands, and the tests set parameters by Params values on those definitions before running
 * them. Values set with Set stay on a definition, while SetTemporary values replace them for one
 * call only. Output and input-output parameters get their values back after ExecuteNonQuery.
 * ServerTests checks the server clock and TestConnection, also against a port where nothing
 * listens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Velletec.Library.DataAccess.MSSQL;
using Xunit;

namespace Velletec.Library.DataAccess.Tests
{
	// J2: commands registered by enum key, run with permanent, temporary and output parameters.
	public class CommandTests
	{
		public enum Keys { Create, Insert, Count, List, Total, Divide, NotRegistered }
		public enum Params { Id, Name, Total }

		class ItemAccess : MSSQLDataAccess
		{
			public ItemAccess()
			{
				Configuration = TestServer.Config();
				Commands.Set(Keys.Create, "CREATE TABLE j2_items (Id int NOT NULL PRIMARY KEY, Name nvarchar(50) NULL)");
				Commands.Set(Keys.Insert, "INSERT INTO j2_items (Id, Name) VALUES (@Id, @Name)");
				Commands.Set(Keys.Count, "SELECT count(*) FROM j2_items");
				Commands.Set(Keys.List, "SELECT Id, Name FROM j2_items ORDER BY Id");
				Commands.Set(Keys.Total, "SELECT @Total = count(*) FROM j2_items WHERE Id > @Id");
				Commands.Set(Keys.Divide, "SELECT 12 / @Id");
			}

			public CommandDefinitionCollection Definitions { get { return Commands; } }

			public List<int> Ids(int min, int max)
			{
				return ExecuteReader(Keys.List, min, max).Select(record => record.GetInt32(0)).ToList();
			}
		}

		[Fact]
		public void Commands_RunWithPermanentTemporaryAndOutputParameters()
		{
			TestServer.Run("DROP TABLE IF EXISTS j2_items");
			ItemAccess access = new ItemAccess();
			access.ExecuteNonQuery(Keys.Create);

			ParameterCollection insert = access.Definitions[Keys.Insert].Parameters;
			insert.Set(Params.Id, 1);
			insert.Set(Params.Name, "one");
			Assert.Equal(1, access.ExecuteNonQuery(Keys.Insert));
			// The temporary values override Id 1 and Name "one" for this call only, so the second
			// insert writes row 2.
			insert.SetTemporary(Params.Id, 2);
			insert.SetTemporary(Params.Name, "two");
			Assert.Equal(1, access.ExecuteNonQuery(Keys.Insert));

			Assert.Equal(2, access.ExecuteScalar(Keys.Count));
			// As the asserts expect, (-1, -1) gives every row, (0, 1) only the first and (1, 3)
			// from the second row on.
			Assert.Equal(new[] { 1, 2 }, access.Ids(-1, -1));
			Assert.Equal(new[] { 1 }, access.Ids(0, 1));
			Assert.Equal(new[] { 2 }, access.Ids(1, 3));
			Assert.Equal("two", TestServer.Run("SELECT Name FROM j2_items WHERE Id = @p0", 2));

			ParameterCollection total = access.Definitions[Keys.Total].Parameters;
			total.Set(Params.Id, 0);
			total.Set(Params.Total, null, DbType.Int32, 0, ParameterDirection.Output);
			access.ExecuteNonQuery(Keys.Total);
			Assert.Equal(2, total[Params.Total].Value);
			// The input value 5 is overwritten by the SELECT, so the result is still 2.
			total.Set(Params.Total, 5, DbType.Int32, 0, ParameterDirection.InputOutput);
			access.ExecuteNonQuery(Keys.Total);
			Assert.Equal(2, total[Params.Total].Value);
		}

		[Fact]
		public void TemporaryParameters_AreClearedAfterEveryCall()
		{
			ItemAccess access = new ItemAccess();
			ParameterCollection parameters = access.Definitions[Keys.Divide].Parameters;
			parameters.Set(Params.Id, 2);
			// The temporary 4 gives 12 / 4 = 3 on the first call, and the next call falls back to
			// the permanent 2, giving 6.
			parameters.SetTemporary(Params.Id, 4);
			Assert.Equal(3, access.ExecuteScalar(Keys.Divide));
			Assert.Equal(6, access.ExecuteScalar(Keys.Divide));

			parameters.SetTemporary(Params.Id, 0);
			// The temporary 0 makes the server raise a division error, and it is dropped all the
			// same, so the following call returns 6 again.
			Assert.Throws<SqlException>(() => access.ExecuteScalar(Keys.Divide));
			Assert.Equal(6, access.ExecuteScalar(Keys.Divide));
		}

		[Fact]
		public void UnknownKeyOrUntypedNull_Throws()
		{
			ItemAccess access = new ItemAccess();
			Assert.Throws<DataAccessException>(() => access.ExecuteNonQuery(Keys.NotRegistered));
			access.Definitions.Remove(Keys.Count);
			Assert.Throws<DataAccessException>(() => access.ExecuteScalar(Keys.Count));

			access.Definitions[Keys.Insert].Parameters.Set(Params.Id, 9);
			// A null value with no DbType makes the insert throw DataAccessException.
			access.Definitions[Keys.Insert].Parameters.Set(Params.Name, null);
			Assert.Throws<DataAccessException>(() => access.ExecuteNonQuery(Keys.Insert));
		}
	}

	// J5: the server's clock and the connection test.
	public class ServerTests
	{
		[Fact]
		public void ServerTime_AndConnectionTest()
		{
			MSSQLDataAccess access = new MSSQLDataAccess { Configuration = TestServer.Config() };
			Assert.InRange(access.GetServerTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
			Assert.True(access.TestConnection());

			// Port 1 with a 2-second connect timeout cannot be reached, so TestConnection must
			// return false instead of throwing.
			DataAccessConfiguration closedPort = DataAccessConfiguration.CreateForMSSQL("localhost,1", TestServer.Login, TestServer.Password, TestServer.Database);
			closedPort.ConnectionString += ";connect timeout=2";
			MSSQLDataAccess nowhere = new MSSQLDataAccess { Configuration = closedPort };
			Assert.False(nowhere.TestConnection());
		}
	}
}
