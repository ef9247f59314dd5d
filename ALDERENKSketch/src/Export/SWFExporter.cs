/*
 * Collects SWF tags behind one header and writes them out as a file. AddTag grows the header's
 * FileLength by each tag's byte count and bumps FrameCount for each show-frame tag, so every tag
 * must be added before WriteSWF writes the header and then the tags in order.
 */
using System.Collections;
using System.Drawing;
using System.IO;

namespace ALDEREN.KSketch.Export {
  public class SWFExporter {

    private const bool debugPrintOnAdd = false;
    private const bool debugPrintOnWrite = false;

    private SWFHeader header;

    private ArrayList tags;

    /**
     * frame: Pixel dimensions of the stage.
     * fps: The framerate to set
     */
    public SWFExporter(RectangleF frame, float fps) {
      header = new SWFHeader(frame, fps);
      tags = new ArrayList();
    }
    public void AddTag(SWFTag tag) {
      tags.Add(tag);
      header.FileLength += (uint)tag.Bytes;

      if(tag is SWFTagShowFrame) {
        header.FrameCount += 1;
      }
    }
    public void WriteSWF(BinaryWriter writer) {

      header.Write(writer);

      for (int i = 0; i < tags.Count; i++) {
        SWFTag tag = (SWFTag)tags[i];
        tag.Write(writer);
      }
    }
  }
}
