/*
 * Exception types for data access failures. TransactionException derives from DataAccessException,
 * so a handler catching the base type also catches transaction errors, and both can wrap an inner
 * exception.
 */
using System;

namespace Velletec.Library.DataAccess
{
	public class DataAccessException : Exception
	{
		public DataAccessException(string message) : base(message)
		{}

		public DataAccessException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class TransactionException : DataAccessException
	{
		public TransactionException(string message) : base(message) { }
		public TransactionException(string message, Exception innerException) : base(message, innerException) { }
	}
}
