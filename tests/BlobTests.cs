/*
 * Writes and reads blobs through BlobAccess against the test server, once for a column of the
 * j6_files table and once as blob jobs, with a chunk size of 64 so each blob spans several chunks.
 * Normal() creates the table if it is missing, and NewRow() inserts a row whose Id then keys the
 * blob; blob jobs use a fresh Guid with no row. The tests cover arrays, streams, a stream that
 * returns short reads, empty blobs, progress events with cancellation, the Begin/End forms, and a
 * write inside a transaction that is rolled back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velletec.Library.DataAccess.BlobAccess;
using Velletec.Library.DataAccess.MSSQL;
using Xunit;

namespace Velletec.Library.DataAccess.Tests
{
	// J6 and J7: blobs written and read in chunks, in a table column and as blob jobs.
	public class BlobTests
	{
		/// <summary>
		/// 1000 bytes at 64 per chunk is 15 full chunks plus one of 40, so the last chunk is
		/// partial.
		/// </summary>
		static readonly byte[] Data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7 + 3)).ToArray();
		static readonly byte[] Other = Enumerable.Range(0, 300).Select(i => (byte)(255 - i)).ToArray();

		/// <summary>A stream whose Read hands over at most ten bytes, as a network stream may.</summary>
		class ShortReads : MemoryStream
		{
			public ShortReads(byte[] bytes) : base(bytes) { }
			/// <summary>
			/// Reading from this stream checks that a read returning fewer bytes than asked is not
			/// taken as the end of the data.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 10)); }
		}

		static Guid NewRow()
		{
			Guid id = Guid.NewGuid();
			TestServer.Run("INSERT INTO j6_files (Id, Name) VALUES (@p0, @p1)", id, "file");
			return id;
		}

		static BlobAccessConfiguration Normal()
		{
			TestServer.Run("IF NOT EXISTS (SELECT * FROM information_schema.tables WHERE table_name = @p0) CREATE TABLE j6_files (Id uniqueidentifier NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Data image NULL)", "j6_files");
			BlobAccessConfiguration config = BlobAccessConfiguration.CreateNormal(TestServer.Config(), "j6_files", "Id", "Data");
			config.ChunkSize = 64;
			return config;
		}

		static BlobAccessConfiguration BlobJob()
		{
			BlobAccessConfiguration config = BlobAccessConfiguration.CreateBlobJob(TestServer.Config());
			config.ChunkSize = 64;
			return config;
		}

		static void WritesAndReadsInChunks(BlobAccess.BlobAccess blobs, Guid id)
		{
			blobs.WriteArray(id, Data);
			Assert.Equal(Data, blobs.ReadArray(id));

			blobs.WriteStream(id, new MemoryStream(Other));
			MemoryStream read = new MemoryStream();
			blobs.ReadStream(id, read);
			Assert.Equal(Other, read.ToArray());

			blobs.WriteArray(id, new byte[0]);
			Assert.Empty(blobs.ReadArray(id));
		}

		[Fact]
		public void ColumnBlob_IsWrittenAndReadInChunks()
		{
			BlobAccess.BlobAccess blobs = new BlobAccess.BlobAccess(Normal());
			Guid id = NewRow();
			WritesAndReadsInChunks(blobs, id);
			blobs.WriteStream(id, new ShortReads(Other));
			Assert.Equal(Other, blobs.ReadArray(id));
		}

		[Fact]
		public void BlobJob_IsWrittenAndReadInChunks()
		{
			WritesAndReadsInChunks(new BlobAccess.BlobAccess(BlobJob()), Guid.NewGuid());
		}

		[Fact]
		public void Progress_CountsToTheLengthAndCancelEnds()
		{
			BlobAccess.BlobAccess blobs = new BlobAccess.BlobAccess(Normal());
			Guid id = NewRow();
			List<long> written = new List<long>();
			ProgressEventHandler record = (sender, args) => { Assert.Equal(Data.Length, args.Max); written.Add(args.Current); };
			blobs.Progress += record;
			blobs.WriteArray(id, Data);
			// Sixteen events are expected: 64, 128, … 960, then 1000, because Math.Min caps the
			// last one at the array's length.
			Assert.Equal(Enumerable.Range(1, 16).Select(i => Math.Min(i * 64L, Data.Length)), written);
			written.Clear();
			blobs.ReadArray(id);
			Assert.Equal(16, written.Count);
			blobs.Progress -= record;

			// Cancel turns true once Current reaches 128, on the second chunk, so both the write
			// and the read must throw, whichever blob is stored.
			blobs.Progress += (sender, args) => args.Cancel = args.Current >= 128;
			Assert.Throws<BlobAccessException>(() => blobs.WriteArray(id, Other));
			Assert.Throws<BlobAccessException>(() => blobs.ReadArray(id));
		}

		[Fact]
		public void AsynchronousForms_WriteAndRead()
		{
			BlobAccess.BlobAccess blobs = new BlobAccess.BlobAccess(BlobJob());
			Guid id = Guid.NewGuid();
			blobs.EndWriteArray(blobs.BeginWriteArray(id, Data, null, null));
			Assert.Equal(Data, blobs.EndReadArray(blobs.BeginReadArray(id, null, null)));

			blobs.EndWriteStream(blobs.BeginWriteStream(id, new MemoryStream(Other), null, null));
			MemoryStream read = new MemoryStream();
			blobs.EndReadStream(blobs.BeginReadStream(id, read, null, null));
			Assert.Equal(Other, read.ToArray());
		}

		[Fact]
		public void WriteInARolledBackTransaction_LeavesTheOldBlob()
		{
			BlobAccess.BlobAccess blobs = new BlobAccess.BlobAccess(Normal());
			Guid id = NewRow();
			blobs.WriteArray(id, Data);

			MSSQLDataAccess access = new MSSQLDataAccess { Configuration = TestServer.Config() };
			blobs.Transaction = access.BeginTransaction();
			blobs.WriteArray(id, Other);
			Assert.Equal(Other, blobs.ReadArray(id));
			// The read inside the transaction already sees Other; after the rollback, a new
			// BlobAccess without the transaction must read Data again.
			access.Rollback(null, false);

			Assert.Equal(Data, new BlobAccess.BlobAccess(Normal()).ReadArray(id));
		}
	}
}
