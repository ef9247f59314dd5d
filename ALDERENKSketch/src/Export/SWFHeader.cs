namespace ALDEREN.KSketch.Export
{
	using System.Drawing;
	using System.IO;

	public class SWFHeader
	{
		private SWF_RECT	frame;
		/// <summary>
		/// Frame rate in 8.8 fixed point; the constructor sets it.
		/// </summary>
		private SWF_FIXED8	fps = new SWF_FIXED8(1);
		
		/// <summary>
		/// Must be set to the total byte count of the file before the header is written.
		/// </summary>
		private SWF_UI32	fileLength;	// Uncompressed file length
		private SWF_UI16	frameCount;

		/// <summary>
		/// frame is the stage in pixels. The file length starts at the header's own size, and
		/// SWFExporter.AddTag adds each tag to it.
		/// </summary>
		public SWFHeader(RectangleF frame, float fps)
		{
			this.frame	= new SWF_RECT(frame);
			this.fps	= new SWF_FIXED8(fps);
			fileLength	= new SWF_UI32((uint)Bytes);
		}

		public uint FileLength
		{
			get { return fileLength.Value; }

			set { fileLength.Value = value; }
		}

		public ushort FrameCount
		{
			get { return frameCount.Value; }
			set { frameCount.Value = value; }
		}

		public int Bytes
		{
			get
			{
				// The 12 bytes are the signature, version, length, rate and frame count fields.
				return frame.Bytes + 12;
			}
		}

		public void Write(BinaryWriter writer)
		{
			// These signature bytes mark the file as uncompressed.
			SWF_UI8		signature0	= new SWF_UI8(70);
			SWF_UI8		signature1	= new SWF_UI8(87);
			SWF_UI8		signature2	= new SWF_UI8(83);
			SWF_UI8		version		= new SWF_UI8(6);

			signature0.Write(writer);
			signature1.Write(writer);
			signature2.Write(writer);
			version.Write(writer);

			fileLength.Write(writer);
			frame.Write(writer);
			fps.Write(writer);
			frameCount.Write(writer);
		}

		public override string ToString()
		{
			return string.Format("SWFHeader ({4} bytes)\n     File Length: {0}\n     Bounds: {1}\n     FPS: {2}\n     Frame Count: {3}\n", fileLength, frame, fps, frameCount, Bytes);
		}
	}
}
