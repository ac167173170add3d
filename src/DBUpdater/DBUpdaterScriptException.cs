using System;

namespace Velletec.Library.DataAccess.DBUpdater
{
    /// <summary>
    /// Represents an exception thrown by DBUpdaterScript
    /// </summary>
    public class DBUpdaterScriptException : DBUpdaterException
    {
        /// <summary>
        /// Set once at construction. The value is whatever the script runner reported, and its base
        /// is not fixed here.
        /// </summary>
        int _lineNumber;
        /// <summary>
        /// Constructs a new instance with specified message indicating occured error, base exception and line number.
        /// </summary>
        /// <param name="message">Message indicating occured error.</param>
        /// <param name="innerException">Base exception.</param>
        /// <param name="lineNumber">Line number.</param>
        public DBUpdaterScriptException(string message, Exception innerException, int lineNumber) :
            base(message, innerException)
        {
            _lineNumber = lineNumber;
        }

        /// <summary>
        /// Gets the line number.
        /// </summary>
        /// <value>The line number.</value>
        public int LineNumber
        {
            get
            {
                return _lineNumber;
            }
        }
    }
}
