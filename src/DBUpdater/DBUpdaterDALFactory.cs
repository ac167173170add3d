/*
 * Picks the updater data-access implementation from the configured database type. Only MSSQL has
 * one; any other type raises DBUpdaterException.
 */
namespace Velletec.Library.DataAccess.DBUpdater
{
using Velletec.Library.DataAccess;
	internal class DBUpdaterDALFactory
	{
		public DBUpdaterDALFactory()
		{
		}

        /// <summary>
        /// Creates a new instance on every call and keeps nothing between calls.
        /// </summary>
        internal static IDBUpdaterDAL CreateDBUpdaterDAL(DataAccessConfiguration dataAccessConfiguration)
        {
            if(dataAccessConfiguration.DatabaseType==DatabaseType.MSSQL)
            {
                return new Velletec.Library.DataAccess.DBUpdater.MSSQL.MssqlDBUpdaterDAL(dataAccessConfiguration);
            }
            else
                throw new DBUpdaterException("There is no implementation available for selected database type.");
        }
	}
}
