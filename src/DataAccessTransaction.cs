/*
 * Declares the handler delegate for concurrency exception events.
 */
using System.Data.Common;

namespace Velletec.Library.DataAccess
{
	public delegate void ConcurrencyExceptionEventHandler(object sender, ConcurrencyExceptionEventArgs args);
}
