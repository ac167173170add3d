using System;
using System.Data;
using System.Data.Common;

namespace Velletec.Library.DataAccess
{
	/// <summary>
	/// Defines an interface for a transactional data access. The data access
	/// underneath does not have to be a database.
	/// </summary>
	public interface ITransactional
	{
		/// <summary>
		/// Currently active transaction. If not active null.
		/// </summary>
		Transaction Transaction { get; set; }

		/// <summary>
		/// Open transaction with ReadCommited isolation level.
		/// </summary>
		Transaction BeginTransaction();

		/// <summary>
		/// Open transaction with concrete setting of isolation level.
		/// </summary>
		Transaction BeginTransaction(IsolationLevel isolationLevel);

		/// <summary>
		/// Commits the active transaction. If no transaction is active returns false.
		/// </summary>
		bool Commit();

		/// <summary>
		/// Performs rollback on the transaction and throws an exception.
		/// </summary>
		void Rollback(Exception reason);

		/// <summary>
		/// Performs rollback and rethrows an exception if required.
		/// </summary>
		void Rollback(Exception reason, bool throwAfterTransaction);

	}

	/// <summary>
	/// Defines interface for a table Data access.
	/// </summary>
	public interface IDataAccess : ITransactional
	{
		/// <summary>
		/// The configuration for the DataAccess to use.
		/// </summary>
		DataAccessConfiguration Configuration { get; set; }

		/// <summary>
		/// Executes a command that does not return any record.
		/// </summary>
		/// <param name="commandKey">Enum value identifying a query.</param>
		/// <returns>Number of rows changed.</returns>
		int ExecuteNonQuery(Enum commandKey);

		/// <summary>
		/// Executes a command that returns one field.
		/// </summary>
		/// <param name="commandKey">Key identifying a query.</param>
		/// <returns></returns>
		object ExecuteScalar(Enum commandKey);
		
		/// <summary>
		/// Gets empty DataTable with metadata loaded according to the information from the result set.
		/// </summary>
		/// <param name="commandKey">Key identifier of a query.</param>
		/// <returns>Empty DataTable with metadata.</returns>
		DataTable GetEmptyTable(Enum commandKey);

		/// <summary>
		/// Gets new filled DataTable filled with information from a command identified by an enum value.
		/// </summary>
		/// <param name="commandKey">Key identifying a query.</param>
		/// <returns></returns>
		DataTable GetTable(Enum commandKey);

		/// <summary>
		/// The DataTable in the input parameters is filled again with data returned by its
		/// original command query.
		/// </summary>
		/// <param name="dataTable">DataTable which is being refilled.</param>
		void Refill(DataTable dataTable);

		/// <summary>
		/// The DataTable in the input parameters is filled again with data returned by the command
		/// identified by the command key.
		/// </summary>
		/// <param name="dataTable">DataTable which is being refilled.</param>
		/// <param name="commandkey">Enum identifying the new query.</param>
		void Refill(DataTable dataTable, Enum commandKey);

		/// <summary>
		/// The same as refill.
		/// </summary>
		/// <param name="dataTable"></param>
		/// <param name="commandkey"></param>
		void Fill(DataTable dataTable);

		/// <summary>
		/// Same as Refill with a command key, just as Fill(dataTable) is the same as
		/// Refill(dataTable).
		/// </summary>
		void Fill(DataTable dataTable, Enum commandKey);

		/// <summary>
		/// Takes passed data table and manages updates of the data all data into the
		/// database. 
		/// </summary>
		/// <param name="dataTable">Data table with commands.</param>
		/// <returns>The same value as is returned by DataAdapter.Update</returns>
		int UpdateTable(DataTable dataTable);

		/// <summary>
		/// Return time on the database server. 
		/// </summary>
		DateTime GetServerTime();

		/// <summary>
		/// Test if the database is accessible.
		/// </summary>
		/// <returns>True... we are connected. False... data save cannot be done.</returns>
		bool TestConnection();
	}


}
