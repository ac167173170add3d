using System;
using System.Data.SqlClient;

namespace Velletec.Library.DataAccess.Tests
{
	/// <summary>The server the tests talk to (the stand-in of stubs/SqlServer unless the environment names another).</summary>
	static class TestServer
	{
		public static readonly string Host = Environment.GetEnvironmentVariable("SQLSERVER_HOST") ?? "localhost";
		public static readonly string Login = Environment.GetEnvironmentVariable("SQLSERVER_USER") ?? "sa";
		public static readonly string Password = Environment.GetEnvironmentVariable("SQLSERVER_PASSWORD") ?? "StandIn.Pa55";
		public const string Database = "velletec_tests";

		static TestServer()
		{
			RunIn("master", "IF NOT EXISTS (SELECT * FROM master..sysdatabases WHERE name = @p0) CREATE DATABASE velletec_tests", Database);
		}

		public static DataAccessConfiguration Config()
		{
			return DataAccessConfiguration.CreateForMSSQL(Host, Login, Password, Database);
		}

		/// <summary>Runs SQL of the test's own (setup and checks) straight through SqlClient; values are @p0, @p1, ...</summary>
		public static object RunIn(string database, string sql, params object[] values)
		{
			using (SqlConnection connection = new SqlConnection(DataAccessConfiguration.CreateForMSSQL(Host, Login, Password, database).ConnectionString))
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				for (int i = 0; i < values.Length; i++)
				{
					command.Parameters.AddWithValue("@p" + i, values[i]);
				}
				connection.Open();
				return command.ExecuteScalar();
			}
		}

		public static object Run(string sql, params object[] values)
		{
			return RunIn(Database, sql, values);
		}
	}
}
