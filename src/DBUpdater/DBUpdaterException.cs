/*
 * Declares an exception that carries a message and, when wrapping another failure, its inner
 * exception.
 */
using System;

namespace Velletec.Library.DataAccess.DBUpdater {
    public class DBUpdaterException : Exception {
        public DBUpdaterException(string message) : base(message) { }
        public DBUpdaterException(string message, Exception innerException) : base(message, innerException) { }
    }
}
