/*
 * Picks a KFileFormat from a file name's lowercased ending. "openksk" is tested before "ksk"
 * because it also ends in "ksk", and any other name falls back to KSK.
 */
using System;

namespace ALDEREN.KSketch.Model
{
    public class KFileFormatUtilities
    {
        private KFileFormatUtilities() 
        {
        }

        public static KFileFormat FromFileName(String fileName)
        {
            fileName = fileName.ToLower();
            if (fileName.EndsWith("openksk")) 
				return KFileFormat.OPENKSK;
			else if (fileName.EndsWith("ksk")) 
				return KFileFormat.KSK;
			else 
				return KFileFormat.KSK;
        }    
    }
}
