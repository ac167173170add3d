/*
 * Describes how to reach a database: a connection string, the database type and tuning values such
 * as batch size, command timeout, quote characters and conflict handling. The factory methods
 * build the connection string and set the type to MSSQL, and every value stays settable
 * afterwards. The provider name used internally is derived from the database type.
 */
using System;
using System.Data;

namespace Velletec.Library.DataAccess
{
	public class DataAccessConfiguration
	{

		private string _connectionString;
		/// <summary>
		/// Defaults to MSSQL, the enum's first and only value, even for instances made with new.
		/// </summary>
		private DatabaseType _databaseType;

		#region Factory methods (CreateFor___)
		public static DataAccessConfiguration CreateForMSSQL(string connectionString)
		{
			DataAccessConfiguration config = new DataAccessConfiguration();
			config._connectionString = connectionString;
			config.DatabaseType = DatabaseType.MSSQL;

			return config;
		}

		/// <summary>
		/// An empty password counts as null. With no login and no password the string uses
		/// integrated security. A login with a password adds both, and a login alone adds only user
		/// id. A password without a login throws. For example, server S, login null, password ""
		/// and database D give integrated security with initial catalog D.
		/// </summary>
		public static DataAccessConfiguration CreateForMSSQL(string server, string login, string password, string database)
		{
			if (password == string.Empty) password = null;
			if (server == null)
			{
				throw new ArgumentNullException("server parameter can't have null value.");
			}
			if (database == null)
			{
				throw new ArgumentNullException("database parameter can't have null value.");
			}
			if (login == null && password != null)
			{
				throw new ArgumentNullException("login parameter can't have null value.");
			}
			string connectionString = null;
			if (login == null && password == null)
			{
				connectionString = string.Format("packet size=4096;data source={0};integrated security=True;persist security info=False;initial catalog={1}", server, database);
			}
			else if (password != null)
			{
				connectionString = string.Format("packet size=4096;user id={0};password={1};data source={2};persist security info=False;initial catalog={3}", login, password, server, database);
			}
			else
			{
				connectionString = string.Format("packet size=4096;user id={0};data source={1};persist security info=False;initial catalog={2}", login, server, database);
			}
			return CreateForMSSQL(connectionString);
		}
		#endregion

		#region Public Properties
		public string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}

		/// <summary>
		/// Only MSSQL maps to a provider name, and any other type throws DataAccessException.
		/// </summary>
		internal string _providerInvariantName
		{
			get
			{
				if (_databaseType == DatabaseType.MSSQL)
				{
					return "System.Data.SqlClient";
				}
				else throw new DataAccessException("There is no implementation available for selected database type.");
			}
		}

		public DatabaseType DatabaseType
		{
			get { return _databaseType; }
			set { _databaseType = value; }
		}

		private int _updateBatchSize = 1;

		public int UpdateBatchSize
		{
			get { return _updateBatchSize; }
			set { _updateBatchSize = value; }
		}

		private int _commandTimeout;

		public int CommandTimeout
		{
			get { return _commandTimeout; }
			set { _commandTimeout = value; }
		}

		private string _quotePrefix;

		public string QuotePrefix
		{
			internal get { return _quotePrefix; }
			set { _quotePrefix = value; }
		}

		private string _quoteSuffix;

		public string QuoteSuffix
		{
			internal get { return _quoteSuffix; }
			set { _quoteSuffix = value; }
		}
		
		
		private ConflictOption _conflictDecision = ConflictOption.CompareAllSearchableValues;

		public ConflictOption ConflictDecision
		{
			get { return _conflictDecision; }
			set { _conflictDecision = value; }
		}
		#endregion
	}
}
