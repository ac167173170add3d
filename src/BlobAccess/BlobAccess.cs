/*
 * Copies a blob column between the database and a .NET stream or byte array in chunks of the
 * configured ChunkSize, through a data-access object that BlobAccessDALFactory builds from the
 * configuration. The array methods wrap the array in a MemoryStream and pass it to ReadStream or
 * WriteStream. Each Begin/End pair runs the matching synchronous method through a delegate. After
 * each chunk the Progress event is raised, and a handler that sets Cancel makes the loop throw
 * BlobAccessException.
 */
using System.IO;
using System;

namespace Velletec.Library.DataAccess.BlobAccess
{
    /// <summary>
    /// Reads and writes blob columns in chunks.
    /// </summary>
    public class BlobAccess : IBlobAccess
    {
        #region " PRIVATE MEMBERS "

        private IBlobAccessDAL _blobAccessDAL;
        private BlobAccessConfiguration _blobAccessConfiguration;

        #endregion
        #region " CONSTRUCTORS "

        public BlobAccess(BlobAccessConfiguration blobAccessConfiguration)
        {
            this._blobAccessConfiguration = blobAccessConfiguration;
            // The data-access object is created once here and then serves every read, write and
            // Transaction access on this instance.
            this._blobAccessDAL = BlobAccessDALFactory.CreateBlobAccessDAL(blobAccessConfiguration);
        }

        #endregion
        #region " UTILITY "


        /// <summary>
        /// Each delegate matches one synchronous method, so BeginInvoke can run that method on a
        /// thread-pool thread; the End methods get the same delegate back from the AsyncResult and
        /// call EndInvoke on it.
        /// </summary>
        private delegate byte[] ReadArrayDelegate(Guid id);
        private delegate void ReadWriteStreamDelegate(Guid id, Stream blob);
        private delegate void WriteArrayDelegate(Guid id, byte[] blob);


        #endregion
        #region " IBlobAccess Members "

        public event ProgressEventHandler Progress;

        /// <summary>
        /// Returns false when no handler is attached; otherwise every handler gets the same args
        /// object, so any one of them that sets Cancel makes this return true.
        /// </summary>
        protected bool onProgress(long current, long max)
        {
            if (this.Progress == null)
                return false;

            ProgressEventArgs args = new ProgressEventArgs(current, max);
            this.Progress(this, args);
            return args.Cancel;
        }

        public byte[] ReadArray(System.Guid id)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                this.ReadStream(id, mem);
                // ToArray copies whatever ReadStream wrote, so a zero-length blob gives an empty
                // array.
                return mem.ToArray();
            }
        }

        public IAsyncResult BeginReadArray(System.Guid id, AsyncCallback callback, object state)
        {
            return new ReadArrayDelegate(this.ReadArray).BeginInvoke(id, callback, state);
        }

        public byte[] EndReadArray(IAsyncResult asyncResult)
        {
            // The IAsyncResult must come from BeginReadArray, or the cast to ReadArrayDelegate
            // throws InvalidCastException; an exception thrown inside ReadArray, such as the
            // cancel exception, is rethrown here.
            return ((ReadArrayDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
        }

        public void WriteArray(System.Guid id, byte[] blob)
        {
            using (MemoryStream mem = new MemoryStream(blob))
            {
                this.WriteStream(id, mem);
            }
        }

        public IAsyncResult BeginWriteArray(System.Guid id, byte[] blob, AsyncCallback callback, object state)
        {
            return new WriteArrayDelegate(this.WriteArray).BeginInvoke(id, blob, callback, state);
        }

        public void EndWriteArray(IAsyncResult asyncResult)
        {
            ((WriteArrayDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
        }

        public virtual void ReadStream(System.Guid id, System.IO.Stream blob)
        {
            // The total byte length bounds the loop; a length of 0 returns at once and writes
            // nothing to the stream.
            long length = this._blobAccessDAL.GetLength(id);

            if (length == 0)
                return;

            long offset;
            for (offset = 0; offset < length; )
            {
                // Each request asks for at most ChunkSize bytes and the last one for the
                // remainder: with length 10000 and ChunkSize 4096 the requests are 4096, 4096 and
                // 1808 bytes at offsets 0, 4096 and 8192.
                byte[] buffer = this._blobAccessDAL.Read(id, offset, Math.Min(length - offset, this._blobAccessConfiguration.ChunkSize));
                blob.Write(buffer, 0, buffer.Length);
                // The offset moves on by the bytes actually returned. Progress is reported after
                // the chunk is written, so on cancel the stream keeps the chunks already copied.
                offset += buffer.Length;

                // cancel at next buffer, if Cancel was called
                if (this.onProgress(offset, length))
                    throw new BlobAccessException("Operation canceled.");
            }
        }

        public IAsyncResult BeginReadStream(System.Guid id, System.IO.Stream blob, AsyncCallback callback, object state)
        {
            return new ReadWriteStreamDelegate(this.ReadStream).BeginInvoke(id, blob, callback, state);

        }

        public void EndReadStream(IAsyncResult asyncResult)
        {
            ((ReadWriteStreamDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
        }

        public virtual void WriteStream(System.Guid id, System.IO.Stream blob)
        {
            // Order matters: the column is reset, then emptied from offset 0, and only then does
            // the loop below append chunks at its end.
            this._blobAccessDAL.InitWritting(id, blob.Length);
            this._blobAccessDAL.Write(id, 0, null, new byte[0]);
            // The loop is bounded by blob.Length, so the stream must report a length; a
            // zero-length stream sends no chunk and leaves the column empty.
            long totalRead = 0;
            while (totalRead < blob.Length)
            {
                // Buffers are sized the same way as the read requests: a 10000-byte stream with
                // ChunkSize 4096 gives buffers of 4096, 4096 and 1808 bytes.
                byte[] buffer = new byte[Math.Min(blob.Length - totalRead, this._blobAccessConfiguration.ChunkSize)];
                // A stream may hand over fewer bytes than asked for, so the buffer is read until full.
                int read = 0, count;
                while (read < buffer.Length && (count = blob.Read(buffer, read, buffer.Length - read)) > 0)
                    read += count;
                // Each buffer is appended before progress is reported, so on cancel the column
                // keeps the chunks written so far; the earlier reset has already replaced the old
                // value.
                this._blobAccessDAL.Write(id, null, 0, buffer);
                totalRead += buffer.Length;

                // cancel at next buffer, if Cancel was called
                if (this.onProgress(totalRead, blob.Length))
                    throw new BlobAccessException("Operation canceled.");
            }
        }

        public IAsyncResult BeginWriteStream(System.Guid id, System.IO.Stream blob, AsyncCallback callback, object state)
        {
            return new ReadWriteStreamDelegate(this.WriteStream).BeginInvoke(id, blob, callback, state);
        }

        public void EndWriteStream(IAsyncResult asyncResult)
        {
            ((ReadWriteStreamDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
        }

        /// <summary>
        /// Gets and sets the data-access object's Transaction directly; this class keeps no copy of
        /// its own.
        /// </summary>
        public Transaction Transaction
        {
            get { return this._blobAccessDAL.Transaction; }
            set { this._blobAccessDAL.Transaction = value; }
        }

        #endregion
    }

}
