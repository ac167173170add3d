/*
 * Holds the settings a blob accessor needs, and the private constructor means instances come only
 * from the two factory methods. CreateNormal records a table, its key column and its blob column.
 * CreateBlobJob records only the data access configuration and leaves those three names null.
 * After creation only ChunkSize can be changed.
 */
namespace Velletec.Library.DataAccess.BlobAccess
{
	public class BlobAccessConfiguration
	{
		private DataAccessConfiguration _dataAccessConfiguration;
		private BlobAccessType _blobAccessType;
		private string _tableName, _primaryKeyColumnName, _blobColumnName;
		/// <summary>
		/// Defaults to 1024 whichever factory method is used, and the setter places no limit on the
		/// value.
		/// </summary>
		private int _chunkSize = 1024;

		#region Factory Methods

		private BlobAccessConfiguration()
		{}

		public static BlobAccessConfiguration CreateNormal(DataAccessConfiguration dataAccessConfiguration,
			string tableName, string primaryKeyColumnName, string blobColumnName)
		{
			BlobAccessConfiguration config = new BlobAccessConfiguration();
			config._blobAccessType = BlobAccessType.Normal;
			config._dataAccessConfiguration = dataAccessConfiguration;
			config._tableName = tableName;
			config._primaryKeyColumnName = primaryKeyColumnName;
			config._blobColumnName = blobColumnName;

			return config;
		}

		/// <summary>
		/// TableName, PrimaryKeyColumnName and BlobColumnName stay null for this access type.
		/// </summary>
		public static BlobAccessConfiguration CreateBlobJob(DataAccessConfiguration dataAccessConfiguration)
		{
			BlobAccessConfiguration config = new BlobAccessConfiguration();
			config._blobAccessType = BlobAccessType.BlobJob;
			config._dataAccessConfiguration = dataAccessConfiguration;
			
			return config;
		}
		#endregion

		#region Public Properties

		public int ChunkSize
		{
			get { return _chunkSize; }
			set { _chunkSize = value; }
			
		}

		public DataAccessConfiguration DataAccessConfiguration
		{
			get { return _dataAccessConfiguration; }
		}

		public BlobAccessType BlobAccessType
		{
			get { return _blobAccessType; }
		}

		public string TableName
		{
			get { return _tableName; }
		}

		public string PrimaryKeyColumnName
		{
			get { return _primaryKeyColumnName; }
		}

		public string BlobColumnName
		{
			get { return _blobColumnName; }
		}
		#endregion
	}
}
