/*
 * Chooses the blob data access implementation from a configuration, first by blob access type and
 * then by database type. Normal access gets a DAL bound to the configured table, primary key
 * column and blob column. BlobJob access needs only the data access configuration. MSSQL is the
 * only database type handled for either, and any other combination ends in a BlobAccessException.
 */
#region Using Directives

using Velletec.Library.DataAccess.MSSQL;
using Velletec.Library.DataAccess.BlobAccess.MSSQL;

#endregion

namespace Velletec.Library.DataAccess.BlobAccess {
	internal class BlobAccessDALFactory {
		internal static IBlobAccessDAL CreateBlobAccessDAL(BlobAccessConfiguration blobAccessConfiguration) {
			if (blobAccessConfiguration.BlobAccessType == BlobAccessType.Normal) {
				if (blobAccessConfiguration.DataAccessConfiguration.DatabaseType == DatabaseType.MSSQL) {
					return
						new MSSQLBlobAccessDAL(
							blobAccessConfiguration.DataAccessConfiguration,
							blobAccessConfiguration.TableName,
							blobAccessConfiguration.PrimaryKeyColumnName,
							blobAccessConfiguration.BlobColumnName );
				}
				else {
					throw new BlobAccessException( "There is no implementation available for selected database type." );
				}
			}
			else if (blobAccessConfiguration.BlobAccessType == BlobAccessType.BlobJob) {
				if (blobAccessConfiguration.DataAccessConfiguration.DatabaseType == DatabaseType.MSSQL) {
					return new MSSQLBlobJobAccessDAL( blobAccessConfiguration.DataAccessConfiguration );
				}
				else {
					throw new BlobAccessException( "There is no implementation available for selected database type." );
				}
			}
			else {
				throw new BlobAccessException( "There is no implementation available for selected blob access type." );
			}
		}
	}
}
