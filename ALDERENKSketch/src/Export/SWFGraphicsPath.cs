/*
 * Records a path as an ordered list of frames, each a segment type with its control points: 1 for
 * move and line, 2 for quadratic curve, 0 for close. The quadratic envelope fitter builds paths
 * through MoveTo, LineTo, QuadTo and Close and reads them back through Size, GetCoords and
 * GetStartPoint, while Append replays one path onto another.
 */
using System;
using System.Collections;
using System.Drawing;


namespace ALDEREN.KSketch.Export {
  public class SWFGraphicsPath {

		public const int MOVE_TO = 0;
		public const int LINE_TO = 1;
		public const int QUAD_TO = 2;
		public const int CLOSE = 3;
		
		public static int GetDimension(int type) {
			switch(type) {
        case MOVE_TO:
          return 1;
        case LINE_TO:
          return 1;
        case QUAD_TO:
          return 2;
        case CLOSE:
          return 0;
				default:
				  throw new ArgumentException(string.Format("Unknown type: {0}", type));
			}
		}
    private class _Frame {
		  public readonly int type;
		  public int Dimension {
		    [System.Diagnostics.DebuggerStepThrough]
        get { return GetDimension(type); }
      }
      public readonly PointF[] icontrols;
		  /// <summary>
		  /// A frame's point count must match its type, so a mismatched array throws at
		  /// construction.
		  /// </summary>
		  public _Frame(int _type, PointF[] _icontrols) {
		    if(_icontrols.Length != GetDimension(_type)) {
		      throw new ArgumentException();
		    }
		    this.type      = _type;
		    this.icontrols = _icontrols;
      }
    }
    private IList frames;

    public int Size{
      [System.Diagnostics.DebuggerStepThrough]
      get{return frames.Count;}
    }
		public SWFGraphicsPath() {
			frames = new ArrayList();
    }

    /// <summary>
    /// Copies the frame's points into the caller's array, which must hold at least that many, and
    /// returns the type code.
    /// </summary>
    public int GetCoords(int index, PointF[] icontrols) {
      _Frame frame = ((_Frame)frames[index]);
      PointF[] frame_icontrols = frame.icontrols;
      Array.Copy(frame_icontrols, 0, icontrols, 0, frame_icontrols.Length);
      return frame.type;
    }
    /// <summary>
    /// A segment begins where the one before it ended, so for anything but a move this is the
    /// previous frame's last control point, which for a quad is its end point.
    /// </summary>
    public PointF GetStartPoint(int index) {
      _Frame frame = ((_Frame)frames[index]);
      if(MOVE_TO == frame.type) {
        return ((_Frame)frames[index]).icontrols[0];
      } else {
        _Frame previousFrame = ((_Frame)frames[index-1]);
        return previousFrame.icontrols[previousFrame.Dimension-1];
      }
    }
    /// <summary>
    /// Unions the boxes of all frames; a frame whose box equals the empty rectangle, such as a
    /// Close or a lone point at the origin, is skipped and does not reset the result.
    /// </summary>
    public RectangleF BoundingBox() {
      RectangleF rst = Rectangle.Empty;
      for(int i = 0; i < frames.Count; ++i) {
        _Frame frame = (_Frame)frames[i];
        RectangleF box = GetBoundingBox(frame.icontrols, 0, frame.Dimension);
        if(Rectangle.Empty != box) {
          rst = (Rectangle.Empty == rst? box: RectangleF.Union(rst, box));
        }
      }
      return rst;
    }
    /// <summary>
    /// Grows a box from zero-size rectangles at each point in the array.
    /// </summary>
    static RectangleF GetBoundingBox(PointF[] points, int offset, int length) {
      RectangleF rst = Rectangle.Empty;
      for(int i = 0; i < points.Length; ++i) {
        RectangleF p = new RectangleF(points[i].X, points[i].Y, 0,0);
        rst = Rectangle.Empty == rst? p: RectangleF.Union(rst, p);
      }
      return rst;
    }

    public void Append(SWFGraphicsPath path) {
      for(int i = 0; i < path.Size; ++i) {
        // Sized for a quad, the widest frame, so any type fits.
        PointF[] icontrols = new PointF[GetDimension(QUAD_TO)];
        int type = path.GetCoords(i, icontrols);
        switch(type) {
          case MOVE_TO:
            MoveTo(icontrols[0]);
            break;
          case LINE_TO:
		        LineTo(icontrols[0]);
            break;
		      case QUAD_TO:
	          QuadTo(icontrols[0], icontrols[1]);
				    break;
          case CLOSE:
            Close();
            break;
          default:
            throw new ArgumentException(string.Format("Illegal segment type in path: {0}", type));
        }
      }
    }
    public void MoveTo(PointF point) {
      frames.Add(new _Frame(MOVE_TO, new PointF[]{point}));
    }

		public void LineTo(PointF point) {
		  frames.Add(new _Frame(LINE_TO, new PointF[]{point}));
		}

    public void QuadTo(PointF point0, PointF point1) {
      frames.Add(new _Frame(QUAD_TO, new PointF[]{point0, point1}));
		}
		
		public void Close() {
			frames.Add(new _Frame(CLOSE, new PointF[]{}));
		}
	}
}
