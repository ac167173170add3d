/*
 * Brings an application's database up to a target version by running numbered scripts from a
 * provider, split into batches on GO lines. UpdateTo reads the current version. The update then
 * counts all script lines for progress and sets the Updating flag. It runs the start script, each
 * version script and the end script in one transaction, and commits only if the version afterwards
 * matches. Progress reports lines done against the total and lets a subscriber cancel after any GO
 * batch.
 */
#region Using Directives

using System;
using System.Text.RegularExpressions;
using System.Runtime.Remoting.Messaging;
using System.Text;

#endregion

namespace Velletec.Library.DataAccess.DBUpdater {
	public class DBUpdater {
		#region Private Fields

		private IDBUpdaterDAL _dbUpdaterDAL;
		private string _applicationName;
		private IDBUpdaterProvider _dbUpdaterProvider;

		#endregion

		public event ProgressEventHandler Progress;

		protected bool onProgress(long current, long max) {
			if (Progress == null) {
				return false;
			}
			else {
				ProgressEventArgs e = new ProgressEventArgs( current, max );
				Progress( this, e );
				return e.Cancel;
			}
		}

		#region Public Methods

		public DBUpdater(DBUpdaterConfiguration dbUpdaterConfiguration) {
			_dbUpdaterDAL = DBUpdaterDALFactory.CreateDBUpdaterDAL( dbUpdaterConfiguration.DataAccessConfiguration );
			_applicationName = dbUpdaterConfiguration.ApplicationName;
			_dbUpdaterProvider = dbUpdaterConfiguration.DbUpdaterProvider;
		}

		public int GetCurrentDBVersion() {
			return _dbUpdaterDAL.GetCurrentDBVersion( _applicationName );
		}

		public bool IsUpdating() {
			return _dbUpdaterDAL.IsUpdating();
		}

		/// <summary>
		/// Equal versions do nothing. For example, current 3 and target 5 runs scripts 4 and 5,
		/// because update starts one past the current version.
		/// </summary>
		public void UpdateTo(int version) {
			int currentVersion = GetCurrentDBVersion();
			if (currentVersion > version) {
				throw new DBUpdaterException( string.Format( "Database version is greater than {0}.", version ) );
			}
			if (currentVersion < version) {
				update( currentVersion + 1, version );
			}
		}

		#endregion

		#region Async methods

		private delegate void UpdateToDelegate(int version);

		public IAsyncResult BeginUpdateTo(int version, AsyncCallback callback, object state) {
			UpdateToDelegate updateToDelegate = new UpdateToDelegate( this.UpdateTo );
			return updateToDelegate.BeginInvoke( version, callback, state );
		}

		/// <summary>
		/// The IAsyncResult must be the one BeginUpdateTo returned; EndInvoke waits for the run and
		/// rethrows any exception it raised.
		/// </summary>
		public void EndUpdateTo(IAsyncResult asyncResult) {
			UpdateToDelegate updateToDelegate = (UpdateToDelegate) ((AsyncResult) asyncResult).AsyncDelegate;
			updateToDelegate.EndInvoke( asyncResult );
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Matches a line holding only the word GO in any case, with optional surrounding
		/// whitespace; such lines end a batch and are never sent to the database.
		/// </summary>
		private static Regex regex =
			new Regex( @"^\s*go\s*$", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnoreCase );

		private void update(int fromVersion, int toVersion) {
			// Counting reads and closes each script before it runs, so the provider must hand out
			// a fresh reader on every GetScript call.
			long maxLines = getNumberOfLines( fromVersion, toVersion );
			if (IsUpdating()) {
				throw new DBUpdaterException( "Database is updating. Try again later." );
			}
			_dbUpdaterDAL.BeginTransaction();
			// The flag is set inside the transaction and reset just before commit, so neither a
			// finished nor a rolled-back update leaves it set.
			_dbUpdaterDAL.SetUpdating( true );

			try {
				long currentLine = 0;
				// int.MinValue and int.MaxValue select the start and end scripts that wrap every
				// version run. Each call returns its line count, so progress continues from the
				// running total.
				currentLine += executeScript( "start", _dbUpdaterProvider.GetScript( int.MinValue ), currentLine, maxLines );
				for (int i = fromVersion; i <= toVersion; i++) {
					currentLine += executeScript( i.ToString(), _dbUpdaterProvider.GetScript( i ), currentLine, maxLines );
				}
				executeScript( "end", _dbUpdaterProvider.GetScript( int.MaxValue ), currentLine, maxLines );
				// The scripts themselves must raise the stored version; if the result differs from
				// the target, the whole update rolls back.
				if (GetCurrentDBVersion() != toVersion)
					throw new DBUpdaterException( "Invalid database version after update." );
				_dbUpdaterDAL.SetUpdating( false );
				_dbUpdaterDAL.Commit();
			}
			catch (Exception ex) {
				_dbUpdaterDAL.Rollback( ex );
				throw ex;
			}
		}

		public void ExecuteScript(Enum key, bool transaction) {
			if (!transaction) {
				executeScript( key.ToString(), _dbUpdaterProvider.GetCustomScript( key ), 0, getNumberOfLines( _dbUpdaterProvider.GetCustomScript( key ) ) );
			}
			else {
				try {
					_dbUpdaterDAL.BeginTransaction();
					executeScript( key.ToString(), _dbUpdaterProvider.GetCustomScript( key ), 0, getNumberOfLines( _dbUpdaterProvider.GetCustomScript( key ) ) );
					_dbUpdaterDAL.Commit();
				}
				catch (Exception ex) {
					_dbUpdaterDAL.Rollback( ex );
					throw ex;
				}
			}
		}

		private delegate void ExecuteScriptDelegate(Enum key, bool transaction);

		public IAsyncResult BeginExecuteScript(Enum key, bool transaction, AsyncCallback callback, object state) {
			ExecuteScriptDelegate executeScriptDelegate = new ExecuteScriptDelegate( this.ExecuteScript );
			return executeScriptDelegate.BeginInvoke( key, transaction, callback, state );
		}

		public void EndExecuteScript(IAsyncResult asyncResult) {
			ExecuteScriptDelegate executeScriptDelegate = (ExecuteScriptDelegate) ((AsyncResult) asyncResult).AsyncDelegate;
			executeScriptDelegate.EndInvoke( asyncResult );
		}

		/// <summary>
		/// Returns the number of lines read, which the caller adds to its running position; a null
		/// reader counts as an empty script and returns 0.
		/// </summary>
		private long executeScript(string key, System.IO.TextReader textReader, long startLine, long maxLines) {
			long currentLine = 0;
			long lastGoLine = 0;
			if (textReader != null) {
				try {
					string line = null;
					StringBuilder currentCommand = new StringBuilder();
					while ((line = textReader.ReadLine()) != null) {
						currentLine++;
						if (!regex.IsMatch( line )) {
							currentCommand.AppendLine( line );
						}
						else {
							executeCommand( key, currentCommand, lastGoLine );
							lastGoLine = currentLine;
							currentCommand = new StringBuilder();
							// Cancel is checked only after a GO batch, and throwing here lets
							// update roll back the whole transaction.
							if (onProgress( startLine + currentLine, maxLines )) {
								throw new DBUpdaterOperationCanceledException( "Operation canceled." );
							}
						}
					}

					executeCommand( key, currentCommand, lastGoLine );
					// The final report marks the script fully read; its Cancel value is not
					// checked because every batch has already run.
					onProgress( startLine + currentLine, maxLines );
				}
				finally {
					// A failing batch or a cancel still closes the script.
					textReader.Close();
				}
			}
			return currentLine;
		}

		/// <summary>
		/// The provider's PreCommandText runs before every batch, including empty ones, while blank
		/// or whitespace-only batches are skipped. Only DBUpdaterScriptException is rewrapped with
		/// the script name, file line and command text; other exceptions pass through unchanged.
		/// </summary>
		private void executeCommand(object key, StringBuilder command, long startGoLine) {
			try {
				if (!string.IsNullOrEmpty( _dbUpdaterProvider.PreCommandText )) {
					_dbUpdaterDAL.ExecuteNonQuery( _dbUpdaterProvider.PreCommandText );
				}
				string commandText = command.ToString();
				if (commandText.Trim().Length > 0) {
					_dbUpdaterDAL.ExecuteNonQuery( commandText );
				}
			}
			catch (DBUpdaterScriptException ex) {
				string message = "Error in script: {0}, in line: {1}.\nSqlException: {2}\nCommand:\n{3}";
				string formattedMessage = string.Format( message, key, ex.LineNumber + startGoLine, ex.Message, command.ToString() );
				throw new DBUpdaterException( formattedMessage, ex );
			}
		}

		private long getNumberOfLines(int fromVersion, int toVersion) {
			long numberOfLines = 0;
			numberOfLines += getNumberOfLines( _dbUpdaterProvider.GetScript( int.MinValue ) );
			for (int i = fromVersion; i <= toVersion; i++)
				numberOfLines += getNumberOfLines( _dbUpdaterProvider.GetScript( i ) );
			numberOfLines += getNumberOfLines( _dbUpdaterProvider.GetScript( int.MaxValue ) );
			return numberOfLines;
		}

		private long getNumberOfLines(System.IO.TextReader textReader) {
			long numberOfLines = 0;
			if (textReader != null) {
				while (textReader.ReadLine() != null)
					numberOfLines++;
				textReader.Close();
			}
			return numberOfLines;
		}

		#endregion
	}
}
