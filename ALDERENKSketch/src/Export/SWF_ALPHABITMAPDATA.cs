/*
 * Holds an image's pixels as zlib-compressed ARGB bytes, four per pixel, in rows from the top. The
 * data is built once in the constructor, so Bytes and Write only measure and copy the stored
 * array.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Imaging;
using ComponentAce.Compression.Libs.zlib;

namespace ALDEREN.KSketch.Export
{
	public class	SWF_ALPHABITMAPDATA : SWFRecord
	{
		Image	image;
		byte[]	rowMajorZlibData;

		public SWF_ALPHABITMAPDATA(Image _image)
		{
			this.image	= _image;
			__GenerateData();
		}

		private void __GenerateData()
		{
			using (MemoryStream rawStream = new MemoryStream(1024))
			{
				ZOutputStream	zos = new ZOutputStream(rawStream, 9);
				BufferedStream	bufferedStream = new BufferedStream(zos, 4096);

				using (BinaryWriter writer = new BinaryWriter(bufferedStream))
				{
					// Pixels are read through a Bitmap. A copy is made only for other Image types
					// and is disposed after the loop, so the caller's image is never disposed.
					Bitmap bitmap = (image is Bitmap) ? (Bitmap)image : new Bitmap(image);

					for (int y = 0; y < image.Height; y++)
						for (int x = 0; x < image.Width; x++)
						{
							Color pixel = bitmap.GetPixel(x, y);
							writer.Write(pixel.A);
							writer.Write(pixel.R);
							writer.Write(pixel.G);
							writer.Write(pixel.B);
						}

					if (bitmap != image)
						bitmap.Dispose();
				}

				// The writer is disposed first, so the buffered and compressed bytes have reached
				// rawStream before they are copied out.
				rowMajorZlibData = rawStream.ToArray();

				using (MemoryStream rms = new MemoryStream(rowMajorZlibData, 0, rowMajorZlibData.Length, false, true))
				{
					bedrock.io.ZlibStream zis = new bedrock.io.ZlibStream(rms);
					BinaryReader reader = new BinaryReader(zis);

					int readCount = 0;

					try
					{
						while (true)
						{
							reader.ReadInt32();
							readCount++;
						}
					}
					catch (EndOfStreamException)
					{
					}
					catch (IOException ioe)
					{
						Console.Error.WriteLine("IOE: " + ioe.Message);
					}
				}
			}
		}

		public virtual int Bytes
		{
			get
			{
				return rowMajorZlibData.Length;
			}
		}

		public virtual void Write(BinaryWriter writer)
		{
			writer.Write(rowMajorZlibData, 0, rowMajorZlibData.Length);
		}

		public override string ToString()
		{
			return "<SWF_ALPHABITMAPDATA/>";
		}
	}
}
