/*
 * Returns the transform an object has at a given time for export, adding a translation of half the
 * image's width and height for strokes that carry an image.
 */
namespace ALDEREN.KSketch.Export {
using System.Drawing;

using ALDEREN.KSketch;
using ALDEREN.KSketch.Model;

using UMD.HCIL.Piccolo.Util;

public class KExportUtilities {

	public KExportUtilities() {
	
	}
	public static PMatrix GetMatrix(KObject kobject, int time) {
                PMatrix matrix = kobject.GetMatrix(time, null);
                
                // pixel correction for images

                if (kobject is KStroke && ((KStroke)kobject).HACK_Image != null)
                {
                    KStroke ks = (KStroke)kobject;
                    Image image = ks.HACK_Image;
                    PointF hackImageCenterRaw = ks.HACK_ImageCenter;
                    PMatrix dummyMatrix = new PMatrix();

                    PointF strokeCenter = new PointF();
                    if (ks.Data.Count > 0) strokeCenter = ks.Data.GetPixelPoint(0);
                    else strokeCenter = PointF.Empty;

                    float FloatOffsetX = ((float)image.Width) / 2;
                    float FloatOffsetY = ((float)image.Height) / 2;

                    // The two offsets cancel, so this dummy matrix starts as identity. Multiplying
                    // then yields the object's own transform in a new PMatrix, so the later
                    // translation changes that instance rather than the one kobject.GetMatrix
                    // returned.
                    dummyMatrix.TranslateBy(-FloatOffsetX + FloatOffsetX, -FloatOffsetY + FloatOffsetY);
                    dummyMatrix.Multiply(matrix);
                    matrix = dummyMatrix;

                    // Example: a 200 by 100 image gets a translation of (100, 50).
                    matrix.TranslateBy(FloatOffsetX, FloatOffsetY);
                }

                return matrix;
        }
}
}
