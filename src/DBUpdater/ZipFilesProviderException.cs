/*
 * Declares a distinct exception type, with message and inner-exception constructors, that catch
 * blocks can handle separately.
 */
using System;

namespace Velletec.Library.DataAccess.DBUpdater {
    public class ZipFilesProviderException : Exception {
        public ZipFilesProviderException(string message) : base(message) { }
        public ZipFilesProviderException(string message, Exception innerException) : base(message, innerException) { }
    }
}
