using System;
using System.IO;
namespace Velletec.Library.DataAccess
{
	/// <summary>
	/// Defines interface for data access to the database and provides blob (binary large objects)
	/// access.
	/// </summary>
	public interface IBlobAccess
	{
		/// <summary>
		/// Event which lets us know about blob reading or writting.
		/// </summary>
		event ProgressEventHandler Progress;
		
		/// <summary>
		/// Reads the blob from database into the stream.
		/// </summary>
		/// <param name="id">ID of item to read</param>
		/// <param name="blob">stream to write the read data into</param>
		void ReadStream(Guid id, Stream blob);

		/// <summary>
		/// Asynchronous form of ReadStream. Pass the returned IAsyncResult to EndReadStream to
		/// finish it.
		/// </summary>
		IAsyncResult BeginReadStream(Guid id, Stream blob,
			AsyncCallback callback, object state);

		void EndReadStream(IAsyncResult asyncResult);

		/// <summary>
		/// Writes the stream to database.
		/// </summary>
		/// <param name="id">ID of item to update</param>
		/// <param name="blob">stream with data to write</param>
		void WriteStream(Guid id, Stream blob);

		/// <summary>
		/// Asynchronous form of WriteStream. Pass the returned IAsyncResult to EndWriteStream to
		/// finish it.
		/// </summary>
		IAsyncResult BeginWriteStream(Guid id, Stream blob,
			AsyncCallback callback, object state);

		void EndWriteStream(IAsyncResult asyncResult);

		/// <summary>
		/// Read blob field for given id.
		/// </summary>
		/// <param name="id">ID of item to read</param>
		/// <returns>Saved blob</returns>
		byte[] ReadArray(Guid id);

		/// <summary>
		/// Asynchronous form of ReadArray. The blob comes back from EndReadArray.
		/// </summary>
		IAsyncResult BeginReadArray(Guid id, AsyncCallback callback, object state);

		/// <summary>
		/// Read blob field for given id.
		/// </summary>
		/// <returns>Saved blob</returns>
		byte[] EndReadArray(IAsyncResult asyncResult);

		/// <summary>
		/// Writes the array to database
		/// </summary>
		/// <param name="id">ID of item to update</param>
		/// <param name="blob">Binary data to write</param>
		void WriteArray(Guid id, byte[] blob);

		/// <summary>
		/// Asynchronous form of WriteArray. Pass the returned IAsyncResult to EndWriteArray to
		/// finish it.
		/// </summary>
		IAsyncResult BeginWriteArray(Guid id, byte[] blob,
			AsyncCallback callback, object state);

		void EndWriteArray(IAsyncResult asyncResult);
	}
}
