using System;

namespace Velletec.Library.DataAccess.BlobAccess
{
	/// <summary>
	/// Defines interface for data access to the database and provides blob (binary large objects)
	/// access.
	/// </summary>
	interface IBlobAccessDAL
	{
		/// <summary>
		/// Returns length in bytes of the blob with given id.
		/// </summary>
		/// <param name="id">ID of item to get the size of</param>
		/// <returns>Size in bytes</returns>
		long GetLength(Guid id);

		/// <summary>
		/// Read blob field for given id.
		/// </summary>
		/// <param name="id">ID of item to read</param>
		/// <returns>Saved blob</returns>
		byte[] Read(Guid id, long offset, long size);

		/// <summary>
		/// Writes the array to blob manager
		/// </summary>
		/// <param name="id">ID of item to update</param>
		/// <param name="blob">Binary data to write</param>
		void Write(Guid id, long? offset, long? size, byte[] blob);

		/// <summary>
		/// Initializes writting stream to database. Allocates neccesary space for the blob.
		/// </summary>
		/// <param name="id">ID of item to update</param>
		/// <param name="size">Size of the blob in bytes</param>
		void InitWritting(Guid id, long size);

		/// <summary>
		/// Gets or sets transaciton for this data access object.
		/// </summary>
		Transaction Transaction { get; set;}
	}
}
