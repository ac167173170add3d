/*
 * Implements the updater's data access against the AppProperty table, whose rows hold the
 * application name, the database version and an Updating flag. The four commands are registered
 * once in the constructor, and SetUpdating only changes the parameter value before each run.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.SqlClient;

#endregion

namespace Velletec.Library.DataAccess.DBUpdater.MSSQL {
	internal class MssqlDBUpdaterDAL : Velletec.Library.DataAccess.MSSQL.MSSQLDataAccess, IDBUpdaterDAL {
		#region Command keys

		private enum CommandsKeys {
			GetApplicationName,
			GetDBVersion,
			IsUpdating,
			SetUpdating
		}

		#endregion

		#region Parameter keys

		private enum ParametersKeys {
			PropertyValue,
		}

		#endregion

		public MssqlDBUpdaterDAL(DataAccessConfiguration dataAccessConfiguration) {
			this.Configuration = dataAccessConfiguration;
			this.Commands.Set( MssqlDBUpdaterDAL.CommandsKeys.GetApplicationName, "SELECT [app_PropertyValue] FROM [AppProperty] WHERE [app_PropertyName] = 'AppName'" );
			this.Commands.Set( MssqlDBUpdaterDAL.CommandsKeys.GetDBVersion, "SELECT MAX([app_PropertyValue]) FROM [AppProperty] WHERE [app_PropertyName] = 'DbVersion'" );
			this.Commands.Set( MssqlDBUpdaterDAL.CommandsKeys.IsUpdating, "SELECT CAST([app_PropertyValue] AS bit) FROM [AppProperty] WHERE [app_PropertyName] = 'Updating'" );
			this.Commands.Set( MssqlDBUpdaterDAL.CommandsKeys.SetUpdating, "UPDATE [AppProperty] SET [app_PropertyValue] = @PropertyValue WHERE [app_PropertyName] = 'Updating'" );
		}

		#region IDBUpdaterDAL Members

		/// <summary>
		/// Refuses to report a version unless the stored AppName equals the given name, so one
		/// application's scripts are not run against another's database. The version text is
		/// converted with Convert.ToInt32; for example, '3' becomes 3.
		/// </summary>
		public int GetCurrentDBVersion(string name) {
			if (!name.Equals( ExecuteScalar( MssqlDBUpdaterDAL.CommandsKeys.GetApplicationName ) ))
				throw new DBUpdaterException( string.Format( "This is not {0} database.", name ) );
			return Convert.ToInt32( this.ExecuteScalar( MssqlDBUpdaterDAL.CommandsKeys.GetDBVersion ) );
		}

		public void ExecuteNonQuery(string go) {
			try {
				this.ExecuteNonQuery( new CommandDefinition( go, ParameterCollection.Empty ) );
			}
			catch (SqlException ex) {
				throw new DBUpdaterScriptException( ex.Message, ex, ex.LineNumber );
			}
			catch (Exception ex) {
				throw new DBUpdaterScriptException( ex.Message, ex, 0 );
			}
		}

		/// <summary>
		/// Reads with ReadUncommitted so that a flag set inside another session's open update
		/// transaction is visible. Any error is rolled back and reported as not updating.
		/// </summary>
		public bool IsUpdating() {
			bool isUpdating = false;
			this.BeginTransaction( IsolationLevel.ReadUncommitted );
			try {
				isUpdating = Convert.ToBoolean( ExecuteScalar( CommandsKeys.IsUpdating ) );
				this.Commit();
			}
			catch (Exception ex) {
				this.Rollback( ex );
			}
			return isUpdating;
		}

		public void SetUpdating(bool updating) {
			this.Commands[CommandsKeys.SetUpdating].Parameters.Set( MssqlDBUpdaterDAL.ParametersKeys.PropertyValue, updating );
			this.ExecuteNonQuery( CommandsKeys.SetUpdating );
		}

		#endregion
	}
}
