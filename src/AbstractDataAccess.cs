/*
 * Wraps an ADO.NET provider, chosen by name in Configuration, so that commands looked up by enum
 * key can run as non-queries, scalars, streamed records or DataTables, and edited tables can be
 * saved back. Every operation first checks whether a Transaction is present. If one is, it borrows
 * that transaction's connection and enlists its commands in it; if not, it opens and disposes its
 * own connection. Temporary parameters on a command definition are reset in a finally block after
 * each call. UpdateTable runs inside a transaction and, on a concurrency conflict, asks a shared
 * handler whether to overwrite or discard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Velletec.Library.DataAccess
{
	/// <summary>
	/// Subclasses supply GetServerTime and TestConnection for a specific server, and Configuration
	/// must be set before the first database call.
	/// </summary>
	public abstract class AbstractDataAccess : IDataAccess, ITransactional
	{
		public abstract DateTime GetServerTime();
		public abstract bool TestConnection();

		/// <summary>
		/// Holds the provider name, connection string, timeout, quoting, conflict option and batch
		/// size that the helper methods read. Nothing checks it until the first database call.
		/// </summary>
		private DataAccessConfiguration _configuration;
		public DataAccessConfiguration Configuration
		{
			get { return _configuration; }
			set { _configuration = value; }
		}

		private string tag;

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

		private DbProviderFactory __dbProviderFactory;
		/// <summary>
		/// Created on first use and then cached, so changing Configuration afterwards does not
		/// switch the provider. It throws when no Configuration has been set.
		/// </summary>
		private DbProviderFactory _dbProviderFactory
		{
			get
			{
				if (__dbProviderFactory == null)
				{
					if (_configuration == null)
					{
						throw new DataAccessException("There is no data access configuration provided. You should set Configuration property.");
					}

					__dbProviderFactory = DbProviderFactories.GetFactory(_configuration._providerInvariantName);
				}

				return __dbProviderFactory;
			}
		}

		private Transaction _transaction;

		/// <summary>
		/// Reading this property has a side effect. If the instance has no transaction of its own
		/// but a global one is set, it adopts the global one and registers itself in it by weak
		/// reference.
		/// </summary>
		public Transaction Transaction
		{
			get
			{
				//	transactionがnullで、かつ静的にグローバルのtransactionが定義されている場合 
				if(_transaction == null && _globalStaticTransaction != null)
				{
					_transaction = _globalStaticTransaction;
					_transaction.TransactionDataAccesses.Add(new WeakReference(this));
				}

				return _transaction;
			}
			// Setting the same object again, or setting null, is allowed. Replacing one non-null
			// transaction with a different one throws, so the current transaction must be cleared
			// first.
			set
			{
				if (_transaction == value) { return; } 

					//	transactionがnullでないのに、違うtransactionを値として渡した場合
				if ((_transaction != null) && (value != null) && _transaction != value)
				{
					throw new TransactionException("You can not set transaction object when another different transaction object is set.");
				}
				_transaction = value;

			}
		}

		/// <summary>
		/// Enum-keyed definitions used by every public method that takes a command key.
		/// </summary>
		private CommandDefinitionCollection _commands;
		protected CommandDefinitionCollection Commands
		{
			get { return _commands; }
		}

		/// <summary>
		/// Shared by all instances in the process. Any instance without its own transaction picks
		/// it up the next time its Transaction is read, and the same replacement rule applies here.
		/// </summary>
		public static Transaction GlobalStaticTransaction
		{
			get { return _globalStaticTransaction; }
			set
			{
				if (_globalStaticTransaction == value) { return; }
                
				if ((_globalStaticTransaction != null) && (value != null) && _globalStaticTransaction != value)
				{
					throw new TransactionException("You can not set transaction object when another different transaction object is set.");
				}
				_globalStaticTransaction = value;
			}
		}
		private static Transaction _globalStaticTransaction;

		/// <summary>
		/// Custom update and delete commands must declare a parameter with this name, and it is set
		/// to true when a conflicting update is forced through. The field is public and static, so
		/// changing it affects every instance.
		/// </summary>
		public static string ForceUpdateParameterName = "@overwrite";

		#region ■インスタンスを作る
		protected AbstractDataAccess()
		{
			_commands = CommandDefinitionCollection.Empty;
		}
		#endregion

		#region ◆ Query methods

		/// <summary>
		/// Goes through the Transaction getter, so this check alone can adopt the global
		/// transaction.
		/// </summary>
		private bool _isInTransaction
		{
			get { return (this.Transaction != null); }
		}



		public int ExecuteNonQuery(Enum commandKey)
		{
			return ExecuteNonQuery(_commands[commandKey]);
		}

		/// <summary>
		/// Inside a transaction, the shared connection already belongs to the transaction, so only
		/// the command is disposed. Outside one, a fresh connection is opened and disposed here.
		/// Output parameter values are copied back into the definition's parameters.
		/// </summary>
		protected int ExecuteNonQuery(CommandDefinition commandDefinition)
		{
			int result;
			try
			{
				if (_isInTransaction)
				{
					using (DbCommand cmd = createCommand(
						createConnection()
						, commandDefinition.Text
						, commandDefinition.Parameters
						))
					{
						result = cmd.ExecuteNonQuery();
						ParameterHelper.FillOutputParameters(commandDefinition.Parameters, cmd.Parameters);
					}
				}
				else
				{
					using (DbConnection conn = createConnection())
					{
						using (DbCommand cmd = createCommand(conn
							, commandDefinition.Text
							, commandDefinition.Parameters
							))
						{
							conn.Open();
							result = cmd.ExecuteNonQuery();
							ParameterHelper.FillOutputParameters(commandDefinition.Parameters, cmd.Parameters);
						}
					}
				}
			}
			finally
			{
				// Runs even on failure, so one call's temporary parameters do not carry over to
				// the next use of the same definition.
				commandDefinition.Parameters.ResetTemporary();
			}
			return result;
		}

		public object ExecuteScalar(Enum commandKey)
		{
			return ExecuteScalar(_commands[commandKey]);
		}

		/// <summary>
		/// Handles connections the same way as ExecuteNonQuery, but does not copy output parameters
		/// back.
		/// </summary>
		protected object ExecuteScalar(CommandDefinition commandDefinition)
		{
			object result;
			try
			{
				if (_isInTransaction)
				{
					using (DbCommand cmd = createCommand(
						createConnection()
						, commandDefinition.Text
						, commandDefinition.Parameters
						))
					{
						result = cmd.ExecuteScalar();
					}
				}
				else
				{
					using (DbConnection conn = createConnection())
					{
						using (DbCommand cmd = createCommand(conn
							, commandDefinition.Text
							, commandDefinition.Parameters
							))
						{
							conn.Open();
							result = cmd.ExecuteScalar();
						}
					}
				}
			}
			finally
			{
				commandDefinition.Parameters.ResetTemporary();
			}
			return result;
		}

		protected IEnumerable<DbDataRecord> ExecuteReader(Enum commandKey)
		{
			// Passing -1 for both bounds turns off the range check, so every row is returned.
			return ExecuteReader(_commands[commandKey], -1, -1);
		}

		protected IEnumerable<DbDataRecord> ExecuteReader(Enum commandKey, int min, int max)
		{
			return ExecuteReader(_commands[commandKey], min, max);
		}

		/// <summary>
		/// Runs as an iterator, so nothing executes until the caller enumerates. The connection,
		/// reader and temporary parameters stay in use until enumeration ends or the enumerator is
		/// disposed. It yields records whose zero-based index is at least min and, when max is not
		/// negative, below max.
		/// </summary>
		protected IEnumerable<DbDataRecord> ExecuteReader(CommandDefinition commandDefinition, int min, int max)
		{
			try
			{
				if (_isInTransaction)
				{
					using (DbCommand cmd = createCommand(
						createConnection()
						, commandDefinition.Text
						, commandDefinition.Parameters
						))
					{
						using (DbDataReader reader = cmd.ExecuteReader())
						{
							IEnumerator records = reader.GetEnumerator();
							for (int index = 0; records.MoveNext(); index++)
							{
								// Example: min 2 and max 5 yield rows 2, 3 and 4. Rows outside the
								// range are still read through to the end of the result instead of
								// stopping early.
								if (index < min || (index >= max && max >= 0))
								{
									continue;
								}
								yield return (DbDataRecord)records.Current;
							}
						}
					}
				}
				else
				{
					using (DbConnection conn = createConnection())
					{
						using (DbCommand cmd = createCommand(conn
							, commandDefinition.Text
							, commandDefinition.Parameters
							))
						{
							conn.Open();
							using (DbDataReader reader = cmd.ExecuteReader())
							{
								IEnumerator records = reader.GetEnumerator();
								for (int index = 0; records.MoveNext(); index++)
								{
									if (index < min || (index >= max && max >= 0))
									{
										continue;
									}
									yield return (DbDataRecord)records.Current;
								}
							}
							conn.Close();
						}
					}
				}
			}
			finally
			{
				commandDefinition.Parameters.ResetTemporary();
			}
		}

		public DataTable GetEmptyTable(Enum commandKey)
		{
			// Returns a table with the source schema but no rows.
			return getTable(_commands[commandKey], false);
		}

		public DataTable GetTable(Enum commandKey)
		{
			return getTable(_commands[commandKey], true);
		}

		protected DataTable GetTable(CommandDefinition commandDefinition)
		{
			return getTable(commandDefinition, true);
		}

		/// <summary>
		/// Only tables made by GetTable or GetEmptyTable carry the command definition needed to run
		/// the select again.
		/// </summary>
		public void Refill(DataTable dataTable)
		{
			ExtendedDataTable table = dataTable as ExtendedDataTable;
			if (table == null)
			{
				throw new DataAccessException("You can`t update table that was not created by GetTable() method.");
			}

			using (DbDataAdapter adapter = createDataAdapter(table.CommandDefinition, null))
			{
				try
				{
					// Clearing first leaves only the new result in the table, whereas Fill adds to
					// the rows already present.
					table.Rows.Clear();
					adapter.Fill(table);
				}
				finally
				{
					table.CommandDefinition.Parameters.ResetTemporary();
				}
			}
		}

		public void Refill(DataTable dataTable, Enum commandKey)
		{
			ExtendedDataTable table = dataTable as ExtendedDataTable;
			if (table == null)
			{
				throw new DataAccessException("You can`t update table that was not created by GetTable() method.");
			}
			// Rebinds the table to another command, so later Fill, Refill and UpdateTable calls
			// use it as well.
			table.CommandDefinition = _commands[commandKey];
			Refill(table);
		}

		public void Fill(DataTable dataTable)
		{
			ExtendedDataTable table = dataTable as ExtendedDataTable;
			if (table == null)
			{
				throw new DataAccessException("You can`t update table that was not created by GetTable() method.");
			}

			using (DbDataAdapter adapter = createDataAdapter(table.CommandDefinition, null))
			{
				try
				{
					adapter.Fill(table);
				}
				finally
				{
					table.CommandDefinition.Parameters.ResetTemporary();
				}
			}
		}

		public void Fill(DataTable dataTable, Enum commandKey)
		{
			ExtendedDataTable table = dataTable as ExtendedDataTable;
			if (table == null)
			{
				throw new DataAccessException("You can`t update table that was not created by GetTable() method.");
			}
			table.CommandDefinition = _commands[commandKey];
			Fill(table);
		}

		public int UpdateTable(DataTable dataTable)
		{
			return UpdateTable(dataTable, false);
		}

		/// <summary>
		/// Joins the current transaction or starts one, runs the adapter's insert, update and
		/// delete commands for the changed rows, and commits. The returned count stays 0 when the
		/// first Update call throws.
		/// </summary>
		public int UpdateTable(DataTable dataTable, bool explicitAcceptChanges)
		{
			ExtendedDataTable table = dataTable as ExtendedDataTable;
			if (table == null)
			{
				throw new DataAccessException("You can`t update table that was not created by GetTable() method.");
			}

			DbCommandBuilder commandBuilder = createCommandBuilder();
			using (DbDataAdapter adapter = createDataAdapter(table.CommandDefinition, commandBuilder))
			{
				int result = 0;
				try
				{
					try
					{
						BeginTransaction();
						// Without explicitAcceptChanges, the table is recorded in the transaction
						// instead of being accepted here. Any one table may be recorded only once
						// per transaction.
						if (!explicitAcceptChanges)
						{
							if (this.Transaction.TransactionTables.Exists(reference => reference.Target == table))
							{
								throw new TransactionException(string.Format("You can`t update data table {0} twice in one transaction. Use other table instead.", table.TableName));
							}
							this.Transaction.TransactionTables.Add(new WeakReference(dataTable));
						}
						// The adapter was built with AcceptChangesDuringUpdate false, so row
						// states stay as they are until AcceptChanges is called.
						result = adapter.Update(dataTable);
						Commit();
						if (explicitAcceptChanges)
						{
							dataTable.AcceptChanges();
						}
					}
					catch (DBConcurrencyException ex)
					{
						// If nothing handles the conflict, the transaction is rolled back without
						// rethrowing, and a DataAccessException then reports the unhandled
						// conflict.
						if (!ConcurrencyExceptionHandler.Instance.IsHandled)
						{
							Rollback(ex, false);
							throw new DataAccessException("You didn`t handle concurency exception. Use ConcurrencyOccured event to handle it.");
						}

						bool overwrite = true;
						// Once a conflict in this transaction has been resolved by overwriting,
						// later conflicts in the same transaction overwrite without raising the
						// event again.
						if (!this.Transaction.ConcurrencyOverwrite)
						{
							ConcurrencyExceptionEventArgs args = ConcurrencyExceptionHandler.Instance.RaiseEvent(this);
							if (args.Decision == ConcurrencyExceptionEventArgs.Decisions.Discard)
							{
								overwrite = false;
							}
						}

						if (overwrite)
						{
							this.Transaction.ConcurrencyOverwrite = true;
							try
							{
								forceUpdate(commandBuilder, adapter, table, ex.Row);
								Commit();
							}
							catch (Exception forceException)
							{
								Rollback(forceException);
							}
						}
						else
						{
							// Discard rolls back without rethrowing, so the caller gets 0 and no
							// exception.
							Rollback(ex, false);
						}
					}
					catch (Exception ex)
					{
						// The single-argument Rollback passes true, so the exception is rethrown
						// after the transaction is undone.
						Rollback(ex);
					}
				}
				finally
				{
					// The save used the insert, update and delete parameter sets, so those are the
					// ones reset here.
					table.CommandDefinition.InsertParameters.ResetTemporary();
					table.CommandDefinition.UpdateParameters.ResetTemporary();
					table.CommandDefinition.DeleteParameters.ResetTemporary();
				}
				return result;
			}
		}

		/// <summary>
		/// Updates one row at a time, from the conflicting row on, and clears each row's conflict
		/// error, so a single failing row does not stop the remaining rows from being saved. The rows
		/// before it, in table order, were saved by the first update and are not sent again.
		/// </summary>
		private void forceUpdate(DbCommandBuilder dbCommandBuilder, DbDataAdapter dbDataAdapter, ExtendedDataTable dataTable, DataRow conflictRow)
		{
			dbCommandBuilder.ConflictOption = ConflictOption.OverwriteChanges;
			preperDbAdapterToForceUpdate(dbDataAdapter, dataTable.CommandDefinition);

			// IndexOf returns -1 when the row is not in the table, and Math.Max turns that into 0,
			// so the loop then starts at the first row.
			for (int index = Math.Max(dataTable.Rows.IndexOf(conflictRow), 0); index < dataTable.Rows.Count; index++)
			{
				DataRow row = dataTable.Rows[index];
				try
				{
					dbDataAdapter.Update(new DataRow[] { row });
				}
				catch (DBConcurrencyException ex)
				{
					ex.Row.ClearErrors();
				}
			}
		}

		/// <summary>
		/// Builder-generated commands need nothing here. A custom command must declare the
		/// overwrite parameter, which is then set to true; otherwise an exception is thrown. This
		/// relies on the HasCustom flags that createDataAdapter writes on the same definition.
		/// </summary>
		private void preperDbAdapterToForceUpdate(DbDataAdapter dbDataAdapter, CommandDefinition commandDefinition)
		{
			if (commandDefinition.HasCustomUpdateCommand)
			{
				if (dbDataAdapter.UpdateCommand.Parameters.Contains(ForceUpdateParameterName))
				{
					dbDataAdapter.UpdateCommand.Parameters[ForceUpdateParameterName].Value = true;
				}
				else
				{
					throw new DataAccessException(string.Format("Your custom update commnad is wrong, becouse it doesn`t have {0} parameter for concurrency exception handling.\nCommandText: {1}", ForceUpdateParameterName, dbDataAdapter.UpdateCommand.CommandText));
				}
			}

			if (commandDefinition.HasCustomDeleteCommand)
			{
				if (dbDataAdapter.DeleteCommand.Parameters.Contains(ForceUpdateParameterName))
				{
					dbDataAdapter.DeleteCommand.Parameters[ForceUpdateParameterName].Value = true;
				}
				else
				{
					throw new DataAccessException(string.Format("Your custom delete commnad is wrong, becouse it doesn`t have {0} parameter for concurrency exception handling.\nCommandText: {1}", ForceUpdateParameterName, dbDataAdapter.DeleteCommand.CommandText));
				}
			}
		}

		/// <summary>
		/// FillSchema with SchemaType.Source loads column types and keys from the database before
		/// any rows, so an empty table still has its columns.
		/// </summary>
		private DataTable getTable(CommandDefinition commandDefinition, bool fillData)
		{
			ExtendedDataTable table = new ExtendedDataTable(commandDefinition);
			try
			{
				using (DbDataAdapter adapter = createDataAdapter(commandDefinition, null))
				{
					adapter.FillSchema(table, SchemaType.Source);
					if (fillData)
					{
						adapter.Fill(table);
						ParameterHelper.FillOutputParameters(commandDefinition.Parameters, adapter.SelectCommand.Parameters);
					}
				}
			}
			finally
			{
				// Runs before the primary key check, so parameters are cleared even when that
				// check throws.
				commandDefinition.Parameters.ResetTemporary();
			}

			// A configured PrimaryKeyColumnName replaces the key taken from the schema and must
			// name a returned column.
			if (commandDefinition.PrimaryKeyColumnName != null)
			{
				if (table.Columns.Contains(commandDefinition.PrimaryKeyColumnName))
				{
					table.PrimaryKey = new DataColumn[] { table.Columns[commandDefinition.PrimaryKeyColumnName] };
				}
				else
				{
					throw new DataAccessException("Column set in PrimaryKeyColumnName doesn`t exist in table.");
				}
			}

			return table;
		}

		#endregion

		#region ◆ Transaction methods

		public Transaction BeginTransaction()
		{
			return BeginTransaction(IsolationLevel.ReadUncommitted);
		}

		/// <summary>
		/// Creates a Transaction on an unopened connection only when none is present, whether its
		/// own or the global one. Every call then begins on that object again and adds another weak
		/// reference to this instance.
		/// </summary>
		public Transaction BeginTransaction(IsolationLevel isolationLevel)
		{
			if (this.Transaction == null)
			{
				DbConnection conn = createConnection();
				this.Transaction = new Transaction(conn);
			}
			this.Transaction.BeginTransaction(isolationLevel);
			this.Transaction.TransactionDataAccesses.Add(new WeakReference(this));
			return this.Transaction;
		}

		public bool Commit()
		{
			if (this.Transaction != null)
			{
				return this.Transaction.Commit();
			}
			else
			{
				throw new TransactionException("There is no Transaction object for commit operation. Set Transaction object or call BeginTransaction method");
			}
		}

		public void Rollback(Exception reason)
		{
			Rollback(reason, true);
		}

		public void Rollback(Exception reason, bool throwAfterTransaction)
		{
			if (this.Transaction != null)
			{
				this.Transaction.Rollback(reason, throwAfterTransaction);
			}
			else
			{
				throw new TransactionException("There is no Transaction object for commit operation. Set Transaction object or call BeginTransaction method");
			}
		}

		#endregion

		#region ◆ Helper methods

		/// <summary>
		/// Inside a transaction this returns the transaction's connection, which callers must not
		/// dispose. Otherwise it returns a new, unopened connection with the configured connection
		/// string.
		/// </summary>
		private DbConnection createConnection()
		{
			if (_isInTransaction)
			{
				return this.Transaction.DbTransaction.Connection;
			}
			else
			{
				DbConnection conn = _dbProviderFactory.CreateConnection();
				conn.ConnectionString = _configuration.ConnectionString;
				return conn;
			}
		}

		private DbCommand createCommand(DbConnection dbConnection, string commandText, ParameterCollection parameters)
		{
			DbCommand cmd = dbConnection.CreateCommand();
			if (_isInTransaction)
			{
				cmd.Transaction = this.Transaction.DbTransaction;
			}
			cmd.CommandText = commandText;
			cmd.CommandType = getCommandType(commandText);
			cmd.CommandTimeout = _configuration.CommandTimeout;

			foreach (Parameter parameter in parameters.Temporary)
			{
				DbParameter dbParameter = cmd.CreateParameter();
				ParameterHelper.FillParameter(dbParameter, parameter);
				cmd.Parameters.Add(dbParameter);
			}

			// With UpdateRowSource.None, the adapter does not write command results back into the
			// row after an insert or update.
			cmd.UpdatedRowSource = UpdateRowSource.None;
			return cmd;
		}

		/// <summary>
		/// Text containing a space is treated as SQL and anything else as a stored procedure name.
		/// For example, "SELECT GetDate()" runs as text and "GetOrders" as a procedure.
		/// </summary>
		private CommandType getCommandType(string commandText)
		{
			if (commandText.Contains(" "))
			{
				return CommandType.Text;
			}
			else
			{
				return CommandType.StoredProcedure;
			}
		}

		/// <summary>
		/// The quote prefix and suffix keep the provider defaults unless configured. The conflict
		/// option decides how generated update and delete commands check for concurrent changes.
		/// </summary>
		private DbCommandBuilder createCommandBuilder()
		{
			DbCommandBuilder commandBuilder = _dbProviderFactory.CreateCommandBuilder();
			if (_configuration.QuotePrefix != null)
			{
				commandBuilder.QuotePrefix = _configuration.QuotePrefix;
			}
			if (_configuration.QuoteSuffix != null)
			{
				commandBuilder.QuoteSuffix = _configuration.QuoteSuffix;
			}
			commandBuilder.ConflictOption = _configuration.ConflictDecision;
			return commandBuilder;
		}

		/// <summary>
		/// Without a builder, only the select command is set, which is enough for Fill and
		/// FillSchema. With one, each of insert, update and delete uses the definition's own text
		/// when present and a generated command otherwise.
		/// </summary>
		private DbDataAdapter createDataAdapter(CommandDefinition commandDefinition, DbCommandBuilder dbCommandBuilder)
		{
			DbConnection conn = createConnection();
			DbCommand selectCommand = createCommand(conn, commandDefinition.Text, commandDefinition.Parameters);
			DbDataAdapter adapter = _dbProviderFactory.CreateDataAdapter();
			adapter.SelectCommand = selectCommand;

			if (dbCommandBuilder != null)
			{
				// Keeps rows in their changed state after Update, so the rows that forceUpdate
				// sends again still count as changed.
				adapter.AcceptChangesDuringUpdate = false;
				dbCommandBuilder.DataAdapter = adapter;

				if (commandDefinition.HasInsertCommand)
				{
					adapter.InsertCommand = createCommand(conn, commandDefinition.InsertText, commandDefinition.InsertParameters);
				}
				else
				{
					// Passing true makes the generated parameters take their names from the
					// columns.
					adapter.InsertCommand = dbCommandBuilder.GetInsertCommand(true);
				}

				if (commandDefinition.HasUpdateCommand)
				{
					adapter.UpdateCommand = createCommand(conn, commandDefinition.UpdateText, commandDefinition.UpdateParameters);
					// Recorded on the shared definition so that preperDbAdapterToForceUpdate knows
					// whether the overwrite parameter is required.
					commandDefinition.HasCustomUpdateCommand = true;
				}
				else
				{
					adapter.UpdateCommand = dbCommandBuilder.GetUpdateCommand(true);
					commandDefinition.HasCustomUpdateCommand = false;
				}

				if (commandDefinition.HasDeleteCommand)
				{
					adapter.DeleteCommand = createCommand(conn, commandDefinition.DeleteText, commandDefinition.DeleteParameters);
					commandDefinition.HasCustomDeleteCommand = true;
				}
				else
				{
					adapter.DeleteCommand = dbCommandBuilder.GetDeleteCommand(true);
					commandDefinition.HasCustomDeleteCommand = false;
				}
			}

			// Applies to every adapter, including those used only for reading.
			adapter.UpdateBatchSize = _configuration.UpdateBatchSize;
			return adapter;
		}

		#endregion
	}
}
