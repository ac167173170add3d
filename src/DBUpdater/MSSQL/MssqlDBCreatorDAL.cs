/*
 * Creates, checks and drops SQL Server databases by name through commands registered on the
 * inherited command collection just before each run. CreateDatabase makes the database and
 * switches it to simple recovery. When an application name is given, it also adds the AppProperty
 * table seeded with the DbVersion, AppName and Updating rows that the updater reads. Names can't
 * be parameters in CREATE, ALTER or DROP DATABASE, so they are formatted into bracketed
 * identifiers instead.
 */
#region Using Directives

using System;

#endregion

namespace Velletec.Library.DataAccess.DBUpdater.MSSQL {
	internal class MssqlDBCreatorDAL : Velletec.Library.DataAccess.MSSQL.MSSQLDataAccess {
		#region Command keys

		private enum CommandsKeys {
			CreateDatabase1,
			CreateDatabase2,
			CreateDatabase3,
			InitDatabase,
			DatabaseExists,
			DropDatabase,
			KillProcess
		}

		#endregion

		private enum Parameters {
			DbName,
		}


		public MssqlDBCreatorDAL(DataAccessConfiguration dataAccessConfiguration) {
			this.Configuration = dataAccessConfiguration;
		}

		/// <summary>
		/// Doubles each closing bracket so the name stays inside one bracketed identifier; for
		/// example, a]b becomes [a]]b]. A null name passes through as null.
		/// </summary>
		private static string escapeIdentifier(string name) {
			return name == null ? name : name.Replace( "]", "]]" );
		}

		public void CreateDatabase(string dbName, string applicationName) {
			Commands.Set( CommandsKeys.CreateDatabase1, string.Format( "CREATE DATABASE [{0}]", escapeIdentifier( dbName ) ) );
			ExecuteNonQuery( CommandsKeys.CreateDatabase1 );
			Commands.Set( CommandsKeys.CreateDatabase2, string.Format( "ALTER DATABASE [{0}] SET RECOVERY SIMPLE", escapeIdentifier( dbName ) ) );
			ExecuteNonQuery( CommandsKeys.CreateDatabase2 );

			// Single quotes in the application name are doubled because it is formatted into a
			// string literal. DbVersion and Updating both start at 0.
			if (applicationName != null) {
				Commands.Set( CommandsKeys.CreateDatabase3, string.Format(
					@"
                             CREATE TABLE [{0}].[dbo].[AppProperty] (
	                            [app_PropertyName] [nvarchar](50) NULL,
	                            [app_PropertyValue] [nvarchar](512) NULL,
	                            [app_ID] [uniqueidentifier] ROWGUIDCOL  NOT NULL CONSTRAINT [DF_App_Property_app_ID]  DEFAULT (newid()),
                                CONSTRAINT [PK_App_Property] PRIMARY KEY CLUSTERED (
	                                [app_ID] ASC
                                ) ON [PRIMARY]
                              )   

                            INSERT INTO [{0}].[dbo].[AppProperty]( [app_PropertyName],  [app_PropertyValue]) VALUES( 'DbVersion', '0')
                            INSERT INTO [{0}].[dbo].[AppProperty]( [app_PropertyName],  [app_PropertyValue]) VALUES( 'AppName', '{1}')
                            INSERT INTO [{0}].[dbo].[AppProperty]( [app_PropertyName],  [app_PropertyValue]) VALUES( 'Updating', '0')",
					escapeIdentifier( dbName ), applicationName.Replace( "'", "''" ) ) );
				ExecuteNonQuery( CommandsKeys.CreateDatabase3 );
			}
		}

		public void DropDatabase(string dbName, bool force) {
			// With force, other sessions on the database are ended first, since DROP DATABASE
			// fails while the database is in use.
			if (force) {
				killConnections( dbName );
			}
			Commands.Set( CommandsKeys.DropDatabase, string.Format( "DROP DATABASE [{0}]", escapeIdentifier( dbName ) ) );
			ExecuteNonQuery( CommandsKeys.DropDatabase );
		}

		private void killConnections(string dbName) {
			string query = @"DECLARE @dbid int, @spid int, @execstr varchar(15)
                                   SET @dbid = DB_ID(@DbName) 
                                   SET @spid = (SELECT MIN(spid) FROM master..sysprocesses WHERE dbid = @dbid) 
                                   WHILE @spid IS NOT NULL 
                                   BEGIN 
                                    IF @spid <> @@SPID  
                                    BEGIN 
                                     SET @execstr = 'KILL ' + LTRIM(STR(@spid))
                                     EXEC(@execstr)
                                    END
                                    SET @spid = (SELECT MIN(spid) FROM master..sysprocesses WHERE dbid = @dbid AND spid > @spid)
                                   END";
			Commands.Set( CommandsKeys.KillProcess, query );
			Commands[CommandsKeys.KillProcess].Parameters.Set( Parameters.DbName, dbName );
			ExecuteNonQuery( CommandsKeys.KillProcess );
		}

		/// <summary>
		/// The name is sent as a parameter here because it is a value compared against
		/// sysdatabases, not an identifier; a count above zero means the database exists.
		/// </summary>
		public bool DatabaseExists(string dbName) {
			Commands.Set( CommandsKeys.DatabaseExists, "SELECT count(*) FROM [master].[dbo].[sysdatabases] WHERE [name] = @DbName" );
			Commands[CommandsKeys.DatabaseExists].Parameters.Set( Parameters.DbName, dbName );
			int count = (int) ExecuteScalar( CommandsKeys.DatabaseExists );
			return count > 0;
		}
	}
}
