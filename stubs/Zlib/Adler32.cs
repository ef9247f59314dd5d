// Stands in for the Adler-32 checksum of the outside zlib libraries (ComponentAce zlib and
// bedrock.io); used by ZOutputStream and ZlibStream here.
namespace ComponentAce.Compression.Libs.zlib
{
	/// <summary>
	/// The Adler-32 checksum of RFC 1950: two sums modulo 65521, the second summing the first.
	/// </summary>
	internal class Adler32
	{
		private const uint MOD = 65521;
		private uint a = 1;
		private uint b = 0;

		public uint Value
		{
			get { return (b << 16) | a; }
		}

		public void Update(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				a = (a + buffer[i]) % MOD;
				b = (b + a) % MOD;
			}
		}
	}
}
