/*
 * Declares a base exception and a constraint-parsing subclass, each forwarding its message and
 * inner exception to Exception.
 */
using System;

namespace Velletec.Library.DataAccess.ObjectDataAccess {
    public class ObjectDataAccessException : Exception {
        public ObjectDataAccessException(string message) : base(message) { }
        public ObjectDataAccessException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Derives from ObjectDataAccessException, so a handler for the base type also catches these.
    /// </summary>
    public class ConstraintParseException : ObjectDataAccessException {

        public ConstraintParseException(string message) : base(message) {
            
        }

        public ConstraintParseException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
