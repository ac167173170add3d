/*
 * Exception for blob access errors, built from a message only.
 */
using System;
namespace Velletec.Library.DataAccess.BlobAccess
{
	public class BlobAccessException : Exception
	{
		public BlobAccessException(string message)
			: base(message)
		{}
	}
}
