/*
 * Supplies the SQL Server specifics. Server time comes from GetDate() through ExecuteScalar, and
 * the connection test runs a PRINT statement, turning any exception into false.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace Velletec.Library.DataAccess.MSSQL
{
	public class MSSQLDataAccess : AbstractDataAccess
	{
		//===========================================================================
		#region メソッド

		public override DateTime GetServerTime()
		{
			// The text contains spaces, so it runs as SQL text rather than as a stored procedure.
			var commandDefinition = 
				new CommandDefinition( "SELECT GetDate()" , ParameterCollection.Empty);
			return (DateTime)base.ExecuteScalar(commandDefinition);
		}
		public override bool TestConnection() 
		{
			try
			{
				var commandDefinition = 
					new CommandDefinition( "PRINT 'testing connection..'" , ParameterCollection.Empty);
				base.ExecuteNonQuery(commandDefinition);
				return true;
			}
			catch
			{
				return false;
			}
        }
		#endregion
		//===========================================================================
	}
}
