#region using
#endregion

namespace Velletec.Library.DataAccess.DBUpdater.Providers
{
	/// <summary>
	/// Handler signature for events carrying MissingZipFileEventArgs.
	/// </summary>
	public delegate void MissingZipFileEventHandler(object sender, MissingZipFileEventArgs args);
}
