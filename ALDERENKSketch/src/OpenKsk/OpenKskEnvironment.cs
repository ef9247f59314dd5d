/*
 * Maps model classes to the short type names stored in OpenKSK files, and converts values to and
 * from the text forms used in those files. An environment holds two hashtables that registerType
 * keeps in step, so getType and getKskType answer each other's lookups; CreateDefaultOpenKsk fills
 * them with the stock pairs. CreateExportable and CreateImportable pick the object that writes or
 * reads a value, wrapping the two Piccolo property types in an adapter. The static Format
 * overloads write numbers with the invariant culture joined by ';', and the UnFormat methods strip
 * whitespace, repair comma-separated text written under a comma-decimal culture, and parse with
 * the invariant culture.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.IO;

using ALDEREN.KSketch.Model;

using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Util;


namespace ALDEREN.KSketch.OpenKsk
{
    /// <summary>
    /// This is a general utility class for helping to import and export
    /// K-Sketch file formats.
    /// </summary>
    public class OpenKskEnvironment
    {
        public static OpenKskEnvironment CreateDefaultOpenKsk()
        {
            // Alternating Type and name entries; the loop below reads them two at a time, so each
            // type must directly precede its name.
            object[] tmpArr = new object[]
            {
                typeof(KObject), "OBJECT",
                typeof(KChange), "CHANGE",
                typeof(KInstantTransform), "INSTANT",
                typeof(KHide), "HIDE",
                typeof(KReveal), "REVEAL",
                typeof(KPathTransform), "PATH",
                typeof(KPathTranslate), "TRANSLATE",
                typeof(KPathRotate), "ROTATE",
                typeof(KPathScale), "SCALE",
                typeof(KPathTransRot), "TRANSROT",
                typeof(KMetaChange), "META",
                typeof(KGroup), "GROUP",
                typeof(KGraphic), "GRAPHIC",
                typeof(KStroke), "STROKE",
            };

            OpenKskEnvironment env = new OpenKskEnvironment();
            // The pos + 1 < Length test stops before a lone trailing entry, so an odd-length table
            // drops its last item instead of reading past the end.
            for (int pos = 0; pos + 1 < tmpArr.Length; pos += 2)
            {
                Type type = (Type)tmpArr[pos];
                string kskType = (string)tmpArr[pos + 1];
                env.registerType(type, kskType);
            }

            return env;
        }

        public static string OPEN_KSK         = "openksk";

        public static string SECTION_OBJECTS                = "objects";
        public static string SECTION_INTERACTOR_DATA        = "all_interactor_data";
        public static string SECTION_SHARED_INTERACTOR_DATA = "all_shared_interactor_data";
        public static string SECTION_STROKE_DATA            = "all_stroke_data";
        public static string SECTION_INK_ATTRIBUTES         = "all_ink_attributes";
        public static string SECTION_TABLET_PROPERTIES      = "all_tablet_properties";
        public static string SECTION_CONNECTIVITY           = "connectivity";
        public static string SECTION_MODEL_SETTINGS         = "model_settings";
        public static string SECTION_IMAGE_HOLDER           = "all_image_holders";

        /// <summary>
        /// Element and attribute names for one exported object: each kobject element carries its
        /// numeric id and its registered type name.
        /// </summary>
        public static string KOBJECT          = "kobject";
        public static string ATTR_KOBJECT_ID  = "id";
        public static string ATTR_KOBJECT_TYPE= "type";

        /// <summary>
        /// Element names for the GraphML connectivity graph written in the connectivity section.
        /// </summary>
        public static string GRAPH            = "graph";
        public static string GRAPH_NODE       = "node";
        public static string GRAPH_EDGE       = "edge";
        public static string GRAPH_DATA       = "data";

        /// <summary>
        /// Tags for queued side data; each queued entry is written under one of these with an id
        /// attribute.
        /// </summary>
        public static string INTERACTOR_DATA  = "idata";
        public static string SHARED_INTERACTOR_DATA  = "sidata";
        public static string STROKE_DATA      = "sdata";
        public static string TABLET_PROPERTIES= "tdata";
        public static string INK_ATTRIBUTES   = "ink_attributes";
        public static string IMAGE_HOLDER     = "image_holder";

        /// <summary>
        /// Two lookups that registerType keeps in step; a missing key reads as null from either map
        /// rather than throwing.
        /// </summary>
        protected Hashtable kskTypeToTypeMap = new Hashtable();
        protected Hashtable typeToKskTypeMap = new Hashtable();

        public OpenKskEnvironment()
        {
        }

        /// <summary>
        /// Later registrations overwrite earlier ones key by key: registering a type under a new
        /// name updates typeToKskTypeMap, but the old name still maps to the type in
        /// kskTypeToTypeMap.
        /// </summary>
        public void registerType(Type type, string kskType)
        {
            kskTypeToTypeMap[kskType] = type;
            typeToKskTypeMap[type] = kskType;
        }

        public Type getType(string kskType)
        {
            return (Type)kskTypeToTypeMap[kskType];
        }

        public string getKskType(Type type)
        {
            return (string)typeToKskTypeMap[type];
        }

        /// <summary>
        /// Objects that implement OpenKskExportable are returned as they are; PTabletProperties and
        /// PInkAttributes get a new adapter on each call. Null and any other type throw
        /// ArgumentException.
        /// </summary>
        public OpenKskExportable CreateExportable(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentException();
            }
            
            if (obj is OpenKskExportable)
            {
                return (OpenKskExportable)obj;
            }
            else if (obj is PTabletProperties)
            {
                return new PTabletPropertiesImporterExporter((PTabletProperties)obj);
            }
            else if (obj is PInkAttributes)
            {
                return new PInkAttributesImporterExporter((PInkAttributes)obj);
            }
            else
            {
                throw new ArgumentException("Cannot find an exporter for type: " + obj.GetType());
            }
        }
        /// <summary>
        /// Mirrors CreateExportable for reading: the same checks in the same order, returning an
        /// OpenKskImportable.
        /// </summary>
        public OpenKskImportable CreateImportable(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentException();
            }
            
            if (obj is OpenKskImportable)
            {
                return (OpenKskImportable)obj;
            }
            else if (obj is PTabletProperties)
            {
                return new PTabletPropertiesImporterExporter((PTabletProperties)obj);
            }
            else if (obj is PInkAttributes)
            {
                return new PInkAttributesImporterExporter((PInkAttributes)obj);
            }
            else
            {
                throw new ArgumentException("Cannot find an importer for type: " + obj.GetType());
            }
        }

        /// <summary>
        /// Removes every whitespace character anywhere in the string, not only at the ends, so "1;
        /// 2" and "1;" followed by a line break and "2" both become "1;2".
        /// </summary>
        protected static string FilterString(string str)
        {
            return Regex.Replace(str, @"(?:\s)", "");
        }

        /// <summary>
        /// True when the current culture writes 0.5 as "0,5". It is computed once when the type is
        /// initialized, so a later culture change does not update it.
        /// </summary>
        protected static bool EUROPEAN_DECIMALS = _IsEuropeanDecimals(); // evaluated on load
        private static bool _IsEuropeanDecimals()
        {
            string str = string.Format("{0}", .5f);

            return 0 <= str.IndexOf(',');
        }
        public static char DELIM_1 = ',';
        public static char DELIM_2 = ';';
        /// <summary>
        /// Turns comma-separated values into ';'-separated ones. Text already holding a ';' is
        /// returned unchanged. Commas are kept as decimal marks only when containsCommaDecimals is
        /// true, the current culture is comma-decimal and the text has no '.'; then commas
        /// alternate between decimal mark and separator, so "1,5,2,5" becomes "1,5;2,5", which
        /// UNINTL later reads as 1.5 and 2.5. In every other case each comma becomes ';', so
        /// "1,2,3" becomes "1;2;3".
        /// </summary>
        private static string CorrectForEuropeanDecimals(string str, bool containsCommaDecimals)
        {
            if (0 <= str.IndexOf(DELIM_2))
            {
                // assume ; as delimiter
                return str;
            }

            // A '.' shows the text already uses point decimals, so any comma in it is a separator.
            // The parameter is a copy, so this only affects the loop below.
            if (!EUROPEAN_DECIMALS || 0 <= str.IndexOf('.'))
            {
                // need not do anything: EU -> US;  US -> US
                containsCommaDecimals = false;
            }

            StringBuilder builder = new StringBuilder(str.Length);

            // Flips on every comma: the first, third, fifth comma is kept as a decimal mark and
            // the second, fourth, sixth becomes ';'. This pairing reads correctly only when every
            // value has exactly one decimal comma.
            bool skip = false;

            for (int i=0, len=str.Length; i<len; i++)
            {
                char ch = str[i];
                if (ch == ',')
                {
                    if (!containsCommaDecimals || skip)
                    {
                        // replace comma (parse confusion, delimiter confusion) w/ alternative ...
                        builder.Append(DELIM_2);
                    }
                    else
                    {
                        // keep the decimal comma; UNINTL turns it into '.'
                        builder.Append(ch);
                    }

                    skip = !skip;
                }
                else
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Writing with the invariant culture gives '.' as the decimal mark whatever the machine's
        /// culture.
        /// </summary>
        private static string INTL(float f)
        {
            return f.ToString(CultureInfo.InvariantCulture);
        }
        private static string INTL(double d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }
                
        private static string INTL(int i)
        {
            return i.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any comma still present after CorrectForEuropeanDecimals is a decimal mark, so it
        /// becomes '.' for invariant-culture parsing.
        /// </summary>
        private static string UNINTL(string str)
        {
            return str
                .Replace(',', '.'); // US
        }
        
        /// <summary>
        /// Bytes are stored as one Base64 run; UnFormatBytes drops whitespace first, so line breaks
        /// or indentation added around the text still decode.
        /// </summary>
        public static void Format(byte[] bytes, TextWriter writer)
        {
            writer.Write(Convert.ToBase64String(bytes));
        }
        public static byte[] UnFormatBytes(string bytesFormat)
        {
            bytesFormat = FilterString(bytesFormat);
            return Convert.FromBase64String(bytesFormat);
        }
        
        /// <summary>
        /// Only red, green and blue are written, as R;G;B; alpha is not stored.
        /// </summary>
        public static void Format(Color color, TextWriter writer)
        {
            int[] ints = new int[]
            {
                color.R,
                color.G,
                color.B,
            };
            Format(ints, writer);
        }
        public static Color UnFormatColor(string colorFormat)
        {
            int[] ints = UnFormatInts(colorFormat);
            // Color.FromArgb with three values gives a fully opaque color. Fewer than three
            // numbers throw IndexOutOfRangeException.
            return Color.FromArgb(ints[0], ints[1], ints[2]);
        }

        /// <summary>
        /// Values are separated by ';', never ',', so the list cannot be confused with comma
        /// decimal marks; an empty array writes nothing.
        /// </summary>
        public static void Format(int[] ints, TextWriter writer)
        {
            for (int i=0; i<ints.Length; i++)
            {
                if (0 < i) writer.Write(DELIM_2);
                writer.Write(INTL(ints[i]));
            }
        }
        /// <summary>
        /// Splits on ';' after whitespace removal and comma correction, with every comma treated as
        /// a separator. The array gets one slot per ';' plus one: "3;4;5" gives {3, 4, 5}. Empty
        /// text gives {0}, and a trailing ';' leaves a final 0, because the last slot is filled
        /// only when text follows the last ';'. An empty middle item, as in "1;;2", or a
        /// non-integer throws FormatException.
        /// </summary>
        public static int[] UnFormatInts(string intsFormat)
        {
            intsFormat = CorrectForEuropeanDecimals(FilterString(intsFormat), false);
            int count = 0;
            for (int i=0; i<intsFormat.Length; i++)
            {
                if (intsFormat[i] == DELIM_2)
                {
                    count++;
                }
            }

            int[] ints = new int[1 + count];

            int index = 0;
            int start = 0;
            int i1;
            for (i1=0; i1<intsFormat.Length; i1++)
            {
                if (intsFormat[i1] == DELIM_2)
                {
                    ints[index++] = Int32.Parse(UNINTL(intsFormat.Substring(start, i1-start)),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture);
                    start = i1 + 1;
                }
            }
            // After the loop i1 equals the length, so this substring is the text after the last
            // ';'.
            if (start < intsFormat.Length)
            {
                ints[index++] = Int32.Parse(UNINTL(intsFormat.Substring(start, i1-start)),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture);
            }

            return ints;
        }

        public static void Format(float[] floats, TextWriter writer)
        {
            for (int i=0; i<floats.Length; i++)
            {
                if (0 < i) writer.Write(DELIM_2);
                writer.Write(INTL(floats[i]));
            }
        }
        /// <summary>
        /// Same splitting as UnFormatInts, but commas may be decimal marks: under a comma-decimal
        /// culture "0,5,1,5" becomes "0,5;1,5" and then {0.5, 1.5}. Text written by Format is
        /// already ';'-separated and passes through unchanged.
        /// </summary>
        public static float[] UnFormatFloats(string floatsFormat)
        {
            floatsFormat = CorrectForEuropeanDecimals(FilterString(floatsFormat), true);
            int count = 0;
            for (int i=0; i<floatsFormat.Length; i++)
            {
                if (floatsFormat[i] == DELIM_2)
                {
                    count++;
                }
            }

            float[] floats = new float[1 + count];

            int index = 0;
            int start = 0;
            int i1;
            for (i1=0; i1<floatsFormat.Length; i1++)
            {
                if (floatsFormat[i1] == DELIM_2)
                {
                    floats[index++] = Single.Parse(UNINTL(floatsFormat.Substring(start, i1-start)),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture);
                    start = i1 + 1;
                }
            }
            if (start < floatsFormat.Length)
            {
                floats[index++] = Single.Parse(UNINTL(floatsFormat.Substring(start, i1-start)),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture);
            }

            return floats;
        }
        
        public static void Format(double[] doubles, TextWriter writer)
        {
            for (int i=0; i<doubles.Length; i++)
            {
                if (0 < i) writer.Write(DELIM_2);
                writer.Write(INTL(doubles[i]));
            }
        }
        /// <summary>
        /// Identical to UnFormatFloats except that each item is parsed as a double.
        /// </summary>
        public static double[] UnFormatDoubles(string doublesFormat)
        {
            doublesFormat = CorrectForEuropeanDecimals(FilterString(doublesFormat), true);
            int count = 0;
            for (int i=0; i<doublesFormat.Length; i++)
            {
                if (doublesFormat[i] == DELIM_2)
                {
                    count++;
                }
            }

            double[] doubles = new double[1 + count];

            int index = 0;
            int start = 0;
            int i1;
            for (i1=0; i1<doublesFormat.Length; i1++)
            {
                if (doublesFormat[i1] == DELIM_2)
                {
                    doubles[index++] = Double.Parse(UNINTL(doublesFormat.Substring(start, i1-start)),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture);
                    start = i1 + 1;
                }
            }
            if (start < doublesFormat.Length)
            {
                doubles[index++] = Double.Parse(UNINTL(doublesFormat.Substring(start, i1-start)),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture);
            }

            return doubles;
        }
        
        /// <summary>
        /// Written as X;Y;Width;Height.
        /// </summary>
        public static void Format(RectangleF rect, TextWriter writer)
        {
            float[] floats = new float[]
            {
                rect.X,
                rect.Y,
                rect.Width,
                rect.Height,
            };
            Format(floats, writer);
        }
        public static RectangleF UnFormatRect(string rectFormat)
        {
            float[] floats = UnFormatFloats(rectFormat);
            // Fewer than four values, as when comma correction merged values, logs to standard
            // error and yields RectangleF.Empty instead of throwing.
            if (floats.Length < 4)
            {
                Console.Error.WriteLine("European formatting problem!");
                return RectangleF.Empty;
            }
            return new RectangleF(floats[0], floats[1], floats[2], floats[3]);
        }

        public static void Format(Rectangle rect, TextWriter writer)
        {
            int[] ints = new int[]
            {
                rect.X,
                rect.Y,
                rect.Width,
                rect.Height,
            };
            Format(ints, writer);
        }
        /// <summary>
        /// Unlike UnFormatRect there is no length check; fewer than four values throw
        /// IndexOutOfRangeException.
        /// </summary>
        public static Rectangle UnFormatIntRect(string rectFormat)
        {
            int[] ints = UnFormatInts(rectFormat);
            return new Rectangle(ints[0], ints[1], ints[2], ints[3]);
        }

        public static void Format(PMatrix matrix, TextWriter writer)
        {
            // A null matrix is written as the identity elements 1;0;0;1;0;0, so reading it back
            // gives a matrix that leaves points unchanged.
            float[] floats = (matrix != null)
                ? matrix.Elements
                : new float[] { 1, 0, 0, 1, 0, 0 };
            Format(floats, writer);
        }
        public static PMatrix UnFormatMatrix(string matrixFormat)
        {
            float[] floats = UnFormatFloats(matrixFormat);
            // Fewer than six values log to standard error and return a default-constructed
            // PMatrix.
            if (floats.Length < 6)
            {
                Console.Error.WriteLine("European formatting problem!");
                return new PMatrix();
            }
            return new PMatrix(floats[0], floats[1], floats[2], floats[3], floats[4], floats[5]);
        }

            public static void Format(PointF point, TextWriter writer)
            {
                float[] floats = new float[]
                {
                    point.X,
                    point.Y,
                };
                Format(floats, writer);
            }
            /// <summary>
            /// Needs at least two values; empty text parses to {0} and throws
            /// IndexOutOfRangeException here.
            /// </summary>
            public static PointF UnFormatPoint(string pointFormat)
            {
                float[] floats = UnFormatFloats(pointFormat);
                return new PointF(floats[0], floats[1]);
            }

        /// <summary>
        /// Points are flattened to x0;y0;x1;y1 and so on, the layout UnFormatPoints reads back.
        /// </summary>
        public static void Format(PointF[] points, TextWriter writer)
        {
            float[] floats = new float[2*points.Length];
            for (int i=0; i<points.Length; i++)
            {
                floats[i*2] = points[i].X;
                floats[i*2+1] = points[i].Y;
            }
            Format(floats, writer);
        }
        
        /// <summary>
        /// A single value: whitespace is removed but no comma correction runs, so the text must
        /// already be in invariant form.
        /// </summary>
        public static int UnFormatInt(string intFormat)
        {
            intFormat = FilterString(intFormat);
            return Int32.Parse(intFormat, 
                NumberStyles.Integer,
                CultureInfo.InvariantCulture);
        }

        public static float UnFormatFloat(string floatFormat)
        {
            // These exact strings are compared before whitespace removal, so a padded form such as
            // " NaN" goes on to Single.Parse instead.
            if ("+Infini" == floatFormat)
            {
                return Single.PositiveInfinity;
            }
            if ("-Infini" == floatFormat)
            {
                return Single.NegativeInfinity;
            }
            if ("NaN" == floatFormat)
            {
                return Single.NaN;
            }

            floatFormat = FilterString(floatFormat);
            return Single.Parse(floatFormat, 
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Values outside 0 to 255 throw OverflowException.
        /// </summary>
        public static byte UnFormatByte(string byteFormat)
        {
            byteFormat = FilterString(byteFormat);
            return Byte.Parse(byteFormat, 
                NumberStyles.Integer,
                CultureInfo.InvariantCulture);
        }
    
        /// <summary>
        /// Boolean.Parse accepts True or False in any letter case; whitespace inside the text has
        /// already been removed.
        /// </summary>
        public static bool UnFormatBool(string boolFormat)
        {
            boolFormat = FilterString(boolFormat);
            return Boolean.Parse(boolFormat);
        }

        public static PointF[] UnFormatPoints(string pointsFormat)
        {
            // The inverse of Format(PointF[]): x0;y0;x1;y1 gives two points. An odd value at the
            // end (an empty list reads as one 0) is dropped.
            float[] floats = UnFormatFloats(pointsFormat);
            PointF[] points = new PointF[floats.Length / 2];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new PointF(floats[i*2], floats[i*2+1]);
            }
            return points;
        }
    }
}
