// Stands in for the outside library bedrock.io (ZlibStream), with only what the callers use; it
// hands the decompression on to System.IO.Compression.DeflateStream.
using System;
using System.IO;
using System.IO.Compression;
using ComponentAce.Compression.Libs.zlib;

namespace bedrock.io
{
	/// <summary>
	/// A read-only stream of the bytes inflated from the zlib data (RFC 1950) in input. A bad
	/// header, or an Adler-32 that does not match at the end, throws IOException; the checksum is
	/// checked when input can seek, as it is then read from input's last four bytes.
	/// </summary>
	public class ZlibStream : Stream
	{
		private Stream input;
		private DeflateStream inflate;
		private Adler32 adler = new Adler32();
		private bool checkedSum = false;

		public ZlibStream(Stream input)
		{
			this.input = input;
			int cmf = input.ReadByte();
			int flg = input.ReadByte();
			// Method 8 (deflate), no preset dictionary, and CMF*256+FLG a multiple of 31.
			if (flg < 0 || (cmf & 0x0F) != 8 || (flg & 0x20) != 0 || (cmf * 256 + flg) % 31 != 0)
				throw new IOException("Not zlib data");
			inflate = new DeflateStream(input, CompressionMode.Decompress, true);
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = inflate.Read(buffer, offset, count);
			adler.Update(buffer, offset, read);
			if (read == 0 && count > 0 && !checkedSum && input.CanSeek)
			{
				checkedSum = true;
				input.Seek(-4, SeekOrigin.End);
				uint sum = 0;
				for (int i = 0; i < 4; i++)
					sum = (sum << 8) | (uint)input.ReadByte();
				if (sum != adler.Value)
					throw new IOException("zlib data fails its Adler-32 check");
			}
			return read;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				inflate.Dispose();
			base.Dispose(disposing);
		}

		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
	}
}
