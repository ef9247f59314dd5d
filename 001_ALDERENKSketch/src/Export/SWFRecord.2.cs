using System.IO;

namespace ALDEREN.KSketch.Export
{
    /// <summary>
    /// A record that can be written out; Bytes gives its size.
    /// </summary>
    public interface SWFRecord
    {
        int Bytes
        {
            get;
        }

        void Write(BinaryWriter writer);
    }
}
