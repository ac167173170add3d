/*
 * Runs the blob data-access calls on SQL Server using four command texts that the constructor
 * builds from the table, key column and blob column names. GetLength uses DATALENGTH, Read uses
 * READTEXT for a range of bytes, InitWritting sets the column to the empty binary value 0x, and
 * Write uses UPDATETEXT. Each call sets the parameters of its stored command and then runs it, so
 * every call overwrites the values left by the one before.
 */
namespace Velletec.Library.DataAccess.BlobAccess
{
    using System;
    using System.Data;
    using Velletec.Library.DataAccess.MSSQL;

    internal class MSSQLBlobAccessDAL : MSSQLDataAccess, IBlobAccessDAL
    {
        #region " COMMANDS & PARAMETERS "

        private enum ParametersKeys
        {
            id,
            offset,
            size,
            blob
        }

        private enum CommandsKeys
        {
            GetLength,
            Read,
            Write,
            InitWrite
        }

        #endregion
        #region " CONSTRUCTORS "

        /// <summary>
        /// In every text, {0} is the table, {1} the blob column and {2} the key column, each put in
        /// square brackets by string.Format.
        /// </summary>
        public MSSQLBlobAccessDAL(DataAccessConfiguration dataAccessConfiguration, string tableName, string primaryKeyColumnName, string blobColumnName)
        {
            this.Configuration = dataAccessConfiguration;
            // Initializing commands
            this.Commands.Set(
                CommandsKeys.GetLength,
                string.Format(
                    "SELECT DATALENGTH([{1}]) FROM [{0}] WHERE [{2}] = @id",
                    tableName, blobColumnName, primaryKeyColumnName)
                );
            // TEXTPTR gets the pointer to the row's blob value, and READTEXT returns @size bytes
            // starting at the zero-based @offset.
            this.Commands.Set(
                CommandsKeys.Read,
                string.Format(
                    @"DECLARE @ptr binary(16)
                            SELECT @ptr = TEXTPTR([{1}]) FROM [{0}] WHERE [{2}] = @id
                            READTEXT [{0}].[{1}] @ptr @offset @size",
                    tableName, blobColumnName, primaryKeyColumnName)
                );
            // UPDATETEXT deletes @size bytes at @offset and inserts @blob there; a NULL offset
            // appends at the end, and a NULL size deletes everything from the offset on.
            this.Commands.Set(
                CommandsKeys.Write,
                string.Format(
                    @"DECLARE @ptr binary(16)
                            SELECT @ptr = TEXTPTR([{1}]) FROM [{0}] WHERE [{2}] = @id
                            UPDATETEXT [{0}].[{1}] @ptr @offset @size @blob",
                    tableName, blobColumnName, primaryKeyColumnName)
                );
            // Gives the column an empty, non-null binary value, so the later TEXTPTR and
            // UPDATETEXT calls work on an existing value.
            this.Commands.Set(
                CommandsKeys.InitWrite,
                string.Format(
                    "UPDATE [{0}] SET [{1}] = 0x WHERE [{2}] = @id",
                    tableName, blobColumnName, primaryKeyColumnName)
                );
        }

        #endregion
        #region IBlobAccessDAL Members

        public long GetLength(System.Guid id)
        {
            this.Commands[CommandsKeys.GetLength].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
            // DATALENGTH gives the byte count of the stored value; the scalar is cast to int and
            // then widened to long.
            return (int)this.ExecuteScalar(CommandsKeys.GetLength);
        }

        public byte[] Read(System.Guid id, long offset, long size)
        {
            this.Commands[CommandsKeys.Read].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
            this.Commands[CommandsKeys.Read].Parameters.Set(ParametersKeys.offset, offset, DbType.Int32);
            this.Commands[CommandsKeys.Read].Parameters.Set(ParametersKeys.size, size, DbType.Int32);
            // The result is the first column of the first row, which holds the bytes READTEXT
            // returns; offset and size are sent as Int32.
            return (byte[])this.ExecuteScalar(CommandsKeys.Read);
        }

        public void Write(System.Guid id, long? offset, long? size, byte[] blob)
        {
            this.Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
            // BlobAccess calls Write(id, 0, null, empty) to clear the value and then Write(id,
            // null, 0, chunk) for each chunk, so these nullable parameters carry NULL through to
            // UPDATETEXT.
            this.Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.offset, offset, DbType.Int32);
            this.Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.size, size, DbType.Int32);
            this.Commands[CommandsKeys.Write].Parameters.Set(ParametersKeys.blob, blob, DbType.Binary);
            this.ExecuteNonQuery(CommandsKeys.Write);
        }

        public void InitWritting(System.Guid id, long size)
        {
            this.Commands[CommandsKeys.InitWrite].Parameters.Set(ParametersKeys.id, id, DbType.Guid);
            // Only @id is needed, because the command replaces the whole value with 0x.
            this.ExecuteNonQuery(CommandsKeys.InitWrite);
        }

        #endregion
    }

}
