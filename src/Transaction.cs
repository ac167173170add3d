using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Velletec.Library.DataAccess {
    /// <summary>
    /// Trainsaction Class
    /// </summary>
	public sealed class Transaction {
		/// <summary>
		/// Nesting depth: zero means no open transaction, each BeginTransaction adds one and each
		/// Commit or Rollback removes one.
		/// </summary>
		int _tranCount;
		DbConnection _dbConnection;
		DbTransaction _dbTransaction;
    /// <summary>
    /// Database Transaction
    /// </summary>
		public DbTransaction DbTransaction { get { return _dbTransaction; } }
    /// <summary>
    /// Database Connection
    /// </summary>
		public DbConnection DbConnection { get { return _dbConnection; } }
    /// <summary>
    /// List of transaction tables
    /// </summary>
    public List<WeakReference> TransactionTables { get; private set; }
    /// <summary>
    /// List of tranantion Data Access classes
    /// </summary>
    public List<WeakReference> TransactionDataAccesses { get; private set; }
		bool _concurrencyOverwrite;
    /// <summary>
    /// Concurrency issue overwirte indictor
    /// </summary>
		internal bool ConcurrencyOverwrite { get { return  _concurrencyOverwrite; } set { _concurrencyOverwrite  = value; } }
    /// <summary>
    /// Trandaction Class
    /// </summary>
    /// <param name="dbConnection">Database Connection</param>
		internal Transaction(DbConnection dbConnection) {
			_tranCount = 0;
			_dbConnection = dbConnection;
			_concurrencyOverwrite = false;
			TransactionTables = new List<WeakReference>();
			TransactionDataAccesses = new List<WeakReference>();
		}

    /// <summary>
    /// Begins the tranaction
    /// </summary>
    /// <param name="isolationLevel">Transaction Isolation Level</param>
		internal void BeginTransaction(System.Data.IsolationLevel isolationLevel) {
			// Only the outermost begin opens the connection and starts the database transaction,
			// so nested begins share it.
			if (_tranCount == 0) {
				_dbConnection.Open();
				_dbTransaction = _dbConnection.BeginTransaction(isolationLevel);
			}
			_tranCount++;
		}
    /// <summary>
    /// Commits the transaction
    /// </summary>
		internal bool Commit() {
			if (_tranCount < 0)
				throw new DataAccessException("Wrong value of transaction counter.");
			if (_tranCount == 0)
				throw new TransactionException("There is no transaction opened for commit operation");
			// Only the outermost commit reaches the database; inner commits just lower the count
			// and return false.
			if (_tranCount == 1) {
				_dbTransaction.Commit();
				// Tables are accepted only after the database commit, so a failed commit leaves
				// their pending changes intact.
				foreach (WeakReference wr in TransactionTables) {
					// Targets may already be collected; dead references are skipped.
					if (wr.IsAlive) {
						((DataTable)wr.Target).AcceptChanges();
					}
				}
				TransactionTables.Clear();

			    // Every tracked data access object is detached, so later calls start a new
			    // transaction.
			    AbstractDataAccess.GlobalStaticTransaction = null;
				foreach (WeakReference wr in TransactionDataAccesses) {
					if (wr.IsAlive) {
						((AbstractDataAccess)wr.Target).Transaction = null;
					}
				}
				TransactionDataAccesses.Clear();
				_tranCount--;
				return true;
			}
			else {
				_tranCount--;
				return false;
			}
		}

    /// <summary>
    /// Rollbacks the transaction
    /// </summary>
    /// <param name="reason">Reseon of the rolback</param>
    /// <param name="throwAfterTransaction">Throw rollback exception to upper level</param>
		internal void Rollback(Exception reason, bool throwAfterTransaction) {
			if (_tranCount < 0)
				throw new DataAccessException("Wrong value of transaction counter.");
			if (_tranCount == 0)
				throw new TransactionException("There is no transaction opened for roolback operation");
			// At depth one the count drops before the database rollback, so a failed rollback
			// still leaves no open level.
			if (_tranCount == 1) {
				_tranCount--;
				_dbTransaction.Rollback();
				// Tables are cleared without AcceptChanges, so their rows keep the changes that
				// were rolled back.
				TransactionTables.Clear();

                AbstractDataAccess.GlobalStaticTransaction = null;
				foreach (WeakReference wr in TransactionDataAccesses) {
					if (wr.IsAlive) {
						((AbstractDataAccess)wr.Target).Transaction = null;
					}
				}
				TransactionDataAccesses.Clear();
				if (throwAfterTransaction) {
					throw reason;
				}
			}
			else {
				// An inner rollback always rethrows, so the outer level sees the failure and rolls
				// back the database transaction.
				_tranCount--;
				throw reason;
			}
		}

    /// <summary>
    /// Returns a String that represents the current Object.
    /// </summary>
    /// <returns>A String that represents the current Object.</returns>
		public override string ToString() {
			return String.Format("_tranCount: {0}, _concurrencyOverwrite: {1}", this._tranCount, this._concurrencyOverwrite);
		}
	}
}
