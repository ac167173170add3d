/*
 * Declares a Guid-returning delegate and the database type enum, which holds only MSSQL.
 */
using System;

namespace Velletec.Library.DataAccess
{
	public delegate System.Guid InstanceIdDelegate();

	public enum DatabaseType
	{
		MSSQL
	}
}
