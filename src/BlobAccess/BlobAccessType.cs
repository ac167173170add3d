namespace Velletec.Library.DataAccess.BlobAccess
{
	/// <summary>
	/// Normal is the default value, so an unset field means Normal.
	/// </summary>
	public enum BlobAccessType
	{
		/// <summary>
		/// No special treatment of the blobs is supported.
		/// </summary>
		Normal,

		/// <summary>
		/// Communication between server and clients is done efficiently for performance
		/// of large binary data including network traffic and caching.
		/// </summary>
		BlobJob
	}
}
