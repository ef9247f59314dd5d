/*
 * Writes XML start and end tags directly to a TextWriter.
 */
using System;
using System.IO;

namespace ALDEREN.KSketch.OpenKsk
{
    public class XmlUtilities
    {
        /// <summary>
        /// attributes alternates names and values, each formatted with String.Format. A trailing
        /// unpaired entry is ignored, so { "id", 5, "x" } writes &lt;tag id="5"&gt;.
        /// </summary>
        public static void OpenTag(TextWriter writer, string tagName, Object[] attributes)
        {
			writer.Write("<");
			writer.Write(tagName);
			for ( int i = 0; i + 1 < attributes.Length; i += 2 )
			{
				writer.Write(" ");
				writer.Write(String.Format("{0}", attributes[i]));
				writer.Write("=\"");
				writer.Write(String.Format("{0}", attributes[i + 1]));
				writer.Write("\"");
			}
			writer.Write(">");
        }

        public static void CloseTag(TextWriter writer, string tagName)
        {
			writer.Write("</");
			writer.Write(tagName);
			writer.Write(">");
        }
    }
}
