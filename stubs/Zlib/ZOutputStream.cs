// Stands in for the outside library ComponentAce.Compression.Libs.zlib (ZOutputStream), with only
// what the callers use; it hands the compression on to System.IO.Compression.DeflateStream.
using System;
using System.IO;
using System.IO.Compression;

namespace ComponentAce.Compression.Libs.zlib
{
	/// <summary>
	/// A write-only stream that writes the bytes given to it to out as zlib data (RFC 1950): a
	/// two-byte header, the deflate body and the big-endian Adler-32 of the bytes. Close finishes
	/// the data and closes out.
	/// </summary>
	public class ZOutputStream : Stream
	{
		private Stream output;
		private DeflateStream deflate;
		private Adler32 adler = new Adler32();

		/// <summary>
		/// level runs from 0 (store) to 9 (best compression), as in zlib.
		/// </summary>
		public ZOutputStream(Stream output, int level)
		{
			this.output = output;
			// CMF 0x78: deflate with a 32K window; FLG 0xDA: best-compression class, no dictionary,
			// and the check bits that make CMF*256+FLG a multiple of 31.
			output.WriteByte(0x78);
			output.WriteByte(0xDA);
			deflate = new DeflateStream(output, level == 0 ? CompressionLevel.NoCompression : level < 6 ? CompressionLevel.Fastest : CompressionLevel.Optimal, true);
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return deflate != null; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

		public override void Write(byte[] buffer, int offset, int count)
		{
			adler.Update(buffer, offset, count);
			deflate.Write(buffer, offset, count);
		}

		public override void Flush()
		{
			deflate.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && deflate != null)
			{
				deflate.Dispose();
				deflate = null;
				uint sum = adler.Value;
				output.Write(new byte[] { (byte)(sum >> 24), (byte)(sum >> 16), (byte)(sum >> 8), (byte)sum }, 0, 4);
				output.Close();
			}
			base.Dispose(disposing);
		}

		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
