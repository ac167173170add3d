using System;
using System.Data;
using Velletec.Library.DataAccess.MSSQL;

namespace Velletec.Library.DataAccess.BlobAccess.MSSQL
{
	/// <summary>
	/// Provides access to blob jobs, when stream is being sent or reveived on
	/// Mssql. Client uses it in combination with MSSQL Server CLR library service, 
	/// which take care of sending the stream itself.
	/// Suitable for saving medium sized files on DB, without the database taking
	/// all the memory of the machine. 
	/// This class and CLR library must be used together, because of the protocol.
	/// </summary>
	class MSSQLBlobJobAccessDAL : MSSQLDataAccess, IBlobAccessDAL
	{
		public MSSQLBlobJobAccessDAL(DataAccessConfiguration dataAccessConfiguration)
		{
			Configuration = dataAccessConfiguration;

			// Commands are registered once per instance. Each method below overwrites the
			// parameters left by the previous call before executing.
			Commands.Set(CommandsKeys.Alloc, "blob_alloc");
			// GetLength is a SELECT of a scalar function, while the other three commands are given
			// only by name.
			Commands.Set(CommandsKeys.GetLength, "SELECT dbo.blob_size(@id)");
			Commands.Set(CommandsKeys.Read, "blob_read");
			Commands.Set(CommandsKeys.Write, "blob_update");
		}
		#region Enums
		private enum CommandsKeys
		{
			Alloc,
			GetLength,
			Read,
			Write
		}

		private enum ParametersKeys
		{
			id,
			size,
			offset,
			blob
		}
		#endregion

		/// <summary>
		/// The blob_size result is read as an int and widened to long.
		/// </summary>
		public long GetLength(Guid id)
		{
			Commands[CommandsKeys.GetLength].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
			return (int)ExecuteScalar(CommandsKeys.GetLength);
		}

		/// <summary>
		/// Reads size bytes starting at offset. Both values are sent as 32-bit parameters.
		/// </summary>
		public byte[] Read(Guid id, long offset, long size)
		{
			Commands[CommandsKeys.Read].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
			Commands[CommandsKeys.Read].Parameters.Set(ParametersKeys.offset, offset, DbType.Int32);
			Commands[CommandsKeys.Read].Parameters.Set(ParametersKeys.size, size, DbType.Int32);
			return (byte[])ExecuteScalar(CommandsKeys.Read);
		}

		public void Write(Guid id, long? offset, long? size, byte[] blob)
		{
			Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
			Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.offset, offset, DbType.Int32);
			Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.size, size, DbType.Int32);
			Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.blob, blob, DbType.Binary);
			ExecuteNonQuery(CommandsKeys.Write);
		}

		/// <summary>
		/// Allocates the blob for the total size, so call it before any Write for the same id.
		/// </summary>
		public void InitWritting(Guid id, long size)
		{
			Commands[CommandsKeys.Alloc].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
			Commands[CommandsKeys.Alloc].Parameters.Set(ParametersKeys.size, size, DbType.Int32);
			ExecuteNonQuery(CommandsKeys.Alloc);
		}
	}
}
