/*
 * Holds one optional Image and stores it as PNG bytes in both save formats. Binary serialization
 * writes the bytes under "image" only when an image is set, and reading treats a missing entry as
 * no image. OpenKsk export writes the bytes as "image_bytes". Import turns that body back into
 * bytes with OpenKskEnvironment.UnFormatBytes and builds a new Image from them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using System.IO;
using ALDEREN.KSketch.OpenKsk;

namespace ALDEREN.KSketch.Model
{
	[Serializable()]
	public class KImageHolder : ISerializable, OpenKskExportable, OpenKskImportable
	{
						
		/// <summary>
		/// Returns a holder with no image.
		/// </summary>
		public static KImageHolder CreateDefaultImageHolder()
		{
			return new KImageHolder();
		}
		
        private Image image = null;

		public KImageHolder() : this(null)
		{}

		public KImageHolder(Image _image)
		{
			image = _image;
		}


		//De-Serialization Constructor
		protected KImageHolder(SerializationInfo info, StreamingContext context)
		{
            // A holder saved without an image has no "image" entry, so GetValue throws
            // SerializationException and the image stays null.
            try
            {
                byte[] imagebytes = (byte[])info.GetValue("image", typeof(byte[]));
                // The stream stays open for the image's lifetime, as Image.FromStream requires.
                image = Image.FromStream(new MemoryStream(imagebytes));
            }
            catch(SerializationException)
            {
                image = null;
            }
		}

		//Serialization function.
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
            if (image != null)
            {
                // 8192 bytes is only the starting capacity; the stream grows for larger images.
                using (MemoryStream mStream = new MemoryStream(8192))
                {
                    try
                    {
                        // Drawing into a new Bitmap lets any source image be saved as PNG,
                        // whatever its format. The using block frees the copy right after
                        // encoding.
                        using (Bitmap bitmap = new Bitmap(image))
                        {
                            bitmap.Save(mStream, ImageFormat.Png);
                        }
                        info.AddValue("image", mStream.ToArray());
                    }
                    catch (Exception e)
                    {                        
                        // A failed encode is logged and fails the save, so the picture is not
                        // silently lost on reload.
                        Console.Error.WriteLine(e.ToString());
                        throw new SerializationException(e.Message, e);
                    }
                }
            }   
		}



        public Image Image
        {
            set
            {
                this.image = value;
            }
            get
            {
                return this.image;
            }
        }

        #region Open Ksk Export/Import

        public virtual void OpenKskExport(OpenKskExporter exporter)
        {
            using (MemoryStream mStream = new MemoryStream(8192))
            {
                try
                {
                    // A null image throws here. The exception is caught below, and no
                    // "image_bytes" item is written; any other image's failure fails the export.
                    using (Bitmap bitmap = new Bitmap(this.image))
                    {
                        bitmap.Save(mStream, ImageFormat.Png);
                    }
                    exporter.Item("image_bytes", mStream.ToArray());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.ToString());
                    // A bare throw keeps the original stack trace; only the null-image case is
                    // swallowed.
                    if (this.image != null)
                        throw;
                }
            }
        }

        public virtual void OpenKskImport(OpenKskImporter importer)
        {
            Object myLevel = importer.StartLevel();
            while (importer.Next(myLevel))
            {
                String key = importer.Name;
                // Each "image_bytes" entry replaces the current image, so the last one read is
                // kept.
                if ("image_bytes" == key)
                {
                    String body = importer.ReadBody();
                    byte[] imagebytes = OpenKskEnvironment.UnFormatBytes(body);
                    // The stream stays open for the image's lifetime, as Image.FromStream requires.
                    this.Image = Image.FromStream(new MemoryStream(imagebytes));
                }
                else
                {
                    // Any key other than "image_bytes" stops the import with ArgumentException.
                    throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// No work is needed once all objects have been read.
        /// </summary>
        public virtual void FinishImport(OpenKskImporter importer)
        {
        }

        #endregion  // Open Ksk Export/Import
    }
}
