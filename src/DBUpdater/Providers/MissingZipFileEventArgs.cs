using System;

namespace Velletec.Library.DataAccess.DBUpdater.Providers {
    /// <summary>
    /// Internal Use
    /// </summary>
	public class MissingZipFileEventArgs {
		/// <summary>
		/// Only one of script number and script key is set, by whichever constructor was used; the
		/// other keeps its default.
		/// </summary>
		int _scriptNumber;
		Enum _scriptKey;
        /// <summary>
        /// Null until assigned by a caller through ZipFilePath.
        /// </summary>
        string _zipFilePath;
    /// <summary>
    /// Internal Use
    /// </summary>
    /// <param name="scriptNumber"></param>
		public MissingZipFileEventArgs(int scriptNumber) {
			_scriptNumber = scriptNumber;
		}
        /// <summary>
        /// Internal Use
        /// </summary>
        /// <param name="scriptKey"></param>
		public MissingZipFileEventArgs(Enum scriptKey) {
			_scriptKey = scriptKey;
		}
        /// <summary>
        /// Internal Use
        /// </summary>
		public int ScriptNumber { get { return _scriptNumber; } }
        /// <summary>
        /// Internal Use
        /// </summary>
		public Enum ScriptKey { get { return _scriptKey; } }
        /// <summary>
        /// Internal Use
        /// </summary>
		public string ZipFilePath { get { return _zipFilePath; } set { _zipFilePath = value; } }
	}
}
