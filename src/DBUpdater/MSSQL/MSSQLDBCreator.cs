/*
 * Static entry points for creating, dropping and checking databases on SQL Server, where each call
 * builds a fresh MssqlDBCreatorDAL and hands the work to it. The overloads taking host, user and
 * password connect to the master catalog rather than to the named database.
 */
using Velletec.Library.DataAccess.DBUpdater.Providers;
using Velletec.Library.DataAccess.BlobAccess;
using Velletec.Library.DataAccess.DBUpdater;
using Velletec.Library.DataAccess.DBUpdater.MSSQL;

namespace Velletec.Library.DataAccess.DBUpdater.MSSQL
{
	/// <summary>
	/// This is class which lets you create database on MSSQL DB Cluster
	/// </summary>
	public class MSSQLDBCreator
	{
		public static void CreateDatabase(string host, string user, string pass, string dbName)
		{
			// A null application name is passed on here, while the five-argument overload passes
			// the caller's name through.
			MssqlDBCreatorDAL dal = new MssqlDBCreatorDAL(DataAccessConfiguration.CreateForMSSQL(host, user, pass, "master"));
			dal.CreateDatabase(dbName, null);
		}

		public static void CreateDatabase(string host, string user, string pass, string dbName, string applicationName)
		{
			MssqlDBCreatorDAL dal = new MssqlDBCreatorDAL(DataAccessConfiguration.CreateForMSSQL(host, user, pass, "master"));
			dal.CreateDatabase(dbName, applicationName);
		}

		/// <summary>
		/// The given connection string is used as is, so its own catalog, not master, is the one
		/// connected to.
		/// </summary>
		public static void CreateDatabase(string connectionStringToExistingDb, string dbName, string applicationName)
		{
			MssqlDBCreatorDAL dal = new MssqlDBCreatorDAL(DataAccessConfiguration.CreateForMSSQL(connectionStringToExistingDb));
			dal.CreateDatabase(dbName, applicationName);
		}

		public static void DropDatabase(string host, string user, string pass, string dbName, bool force)
		{
			MssqlDBCreatorDAL dal = new MssqlDBCreatorDAL(DataAccessConfiguration.CreateForMSSQL(host, user, pass, "master"));
			dal.DropDatabase(dbName, force);
		}

		public static bool DatabaseExists(string host, string user, string pass, string dbName)
		{
			MssqlDBCreatorDAL dal = new MssqlDBCreatorDAL(DataAccessConfiguration.CreateForMSSQL(host, user, pass, "master"));
			return dal.DatabaseExists(dbName);
		}
	}
}
