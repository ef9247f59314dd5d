/*
 * Turns a stroke's centre points and per-point pressures into a closed outline path made of
 * quadratic curves. fit flattens the points into an x,y array and hands it to quadEnvelope, which
 * asks envelopePoints for one offset point per sample on each side, optionally thins each side
 * with trimSimilar, and runs quadSpline over the two sides in turn. The second side is produced
 * and stored in reverse order, so the first side, a line across, the second side and a close trace
 * the outline once around. In chunk mode, when both sides have more than three points, the outline
 * is cut into one closed piece per pair of opposing curve segments.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ALDEREN.KSketch.Export
{
  /**
   * Computes a quadratic envelope around a set of points given corresponding pressures (or widths, as
   * represented in KSketch).
   */
  public class QuadEnvelopeFitter {

    static float distance(float x0, float y0, float x1, float y1) {
      float dx = x1-x0;
      float dy = y1-y0;
      return (float)Math.Sqrt(dx*dx+dy*dy);
    }
    /// <summary>
    /// Maps 0..samplesn-1 onto samplesn-1..0; with 5 samples, index 0 becomes 4.
    /// </summary>
    static int reverseIndex(int i, int samplesn) {
      return samplesn-1-i;
    }
    /// <summary>
    /// Scales the 2-vector in place to unit length; a zero vector is left unchanged rather than
    /// divided by zero.
    /// </summary>
    static void norm(float[] v) {
      float norm = (float)Math.Sqrt(v[0]*v[0] + v[1]*v[1]);
      if(0 == norm) {
        return;
      }
      v[0] /= norm; v[1] /= norm;
    }

    /// <summary>
    /// Inclusive [0,1] test; a NaN parameter fails both comparisons and so counts as outside.
    /// </summary>
    public static bool isUnity(float u) {
      return 0 <= u && u <= 1;
    }
    /// <summary>
    /// True when the two segments cross at parameters inside both of them, endpoints included.
    /// </summary>
    public static bool isUnityIntersection(
        float ax0, float ay0, float ax1, float ay1,
        float bx0, float by0, float bx1, float by1) {

      // When intersection gives up on equal or opposite directions, the segments do not count as
      // crossing.
      float[] us = new float[2];
      return intersection(ax0, ay0, ax1, ay1, bx0, by0, bx1, by1, us) && isUnity(us[0]) && isUnity(us[1]);
    }
    /// <summary>
    /// Solves a0 + u0*(a1-a0) = b0 + u1*(b1-b0) and stores u0 in us[0], u1 in us[1]; for a =
    /// (0,0)-(2,0) and b = (1,-1)-(1,1) both come out 0.5. Returns false without touching us only
    /// when the direction vectors are exactly equal or exactly opposite.
    /// </summary>
    public static bool intersection(
        float ax0, float ay0, float ax1, float ay1,
        float bx0, float by0, float bx1, float by1,
        float[] us) {
      float axd = ax1-ax0;
      float ayd = ay1-ay0;
      float bxd = bx1-bx0;
      float byd = by1-by0;
      if((axd == bxd) && (ayd == byd) || (axd == -bxd) && (ayd == -byd)) {
        return false;
      }

      us[0] = ((by0-ay0)*bxd + (ax0-bx0)*byd) / (bxd*ayd-axd*byd);
      us[1] = ((ay0-by0)*axd + (bx0-ax0)*ayd) / (axd*byd-bxd*ayd);

      return true;
    }

    /// <summary>
    /// Packs points as x0,y0,x1,y1,... into a new array twice the point count long.
    /// </summary>
    public static float[] interleave(PointF[] points) {
      float[] result = new float[points.Length<<1];
      interleave(points, result, 0, points.Length);
      return result;
    }
    /// <summary>
    /// offset and length count points, not floats: point i lands at floats 2*(i+offset) and
    /// 2*(i+offset)+1, and copying stops at the shorter of length and the point array.
    /// </summary>
    public static void interleave(PointF[] points, float[] interleaved, int offset, int length) {
      for(int i = 0; i < length && i < points.Length; ++i) {
        int j = (i+offset)<<1;
        PointF point = points[i];
        interleaved[j  ] = point.X;
        interleaved[j+1] = point.Y;
      }
    }

    /**
     * Trims all points of the list such that there are no two points closer to
     * one another than <code>minSpacing</code>.
     *
     * @param samples
     *          Control point list as interleaved x, y pairs.
     * @param minSpacing
     *          Minum distance by which all points must be spaced away from
     *          one another.
     * @return count
     *          Number of points kept in the initial portion of the list.
     */
    public static int trimSimilar(float[] samples, int samplesOffset, int samplesn, float minSpacing) {
      // Compaction is in place and in order: a point survives only if it is strictly farther than
      // minSpacing from the last survivor, not from its raw predecessor. With (0,0),(0.5,0),(2,0)
      // and minSpacing 1 the middle point is dropped, (2,0) moves into slot 1 and 2 is returned.
      // The count starts at 1, so the first point is always kept.
      int goodn = 1;
      float lastX = samples[0];
      float lastY = samples[1];
      for(int i = 1; i < samplesn; ++i) {
        int j = (i+samplesOffset)<<1;
        if (minSpacing < distance(lastX, lastY, samples[j], samples[j+1])) {
          // While nothing has been dropped yet the point is already in its slot, so the copy is
          // skipped.
          if(goodn != i) {
            //Keep this point: move it up in the sample list.
            int j2 = (goodn+samplesOffset)<<1;
            samples[j2  ] = samples[j  ];
            samples[j2+1] = samples[j+1];
          }
          ++goodn;

          // Later spacing is measured from this survivor, so points that each lie within
          // minSpacing of it are all dropped.
          lastX = samples[j  ];
          lastY = samples[j+1];
        }
      }
      return goodn;
    }


    /// <summary>
    /// fillern is the number of extra points per sample; _env_sample throws for anything but 0.
    /// </summary>
    private readonly int fillern;
    /// <summary>
    /// fillerAlpha scales the neighbour difference before it is normalised, so only its sign
    /// matters: a negative value moves each side's offsets across the stroke, and 0 leaves every
    /// envelope point on the centre line.
    /// </summary>
    private readonly float fillerAlpha;
    /// <summary>
    /// alpha2 and c2 set the spline tangent length alpha2*|d|^c2 computed in _quadSpline_m.
    /// </summary>
    private readonly float alpha2;//quadAlpha;
    private readonly float c2;//quadc;
    private readonly float pressureMultiplier;
    private readonly float pressureOffset;
    /// <summary>
    /// minSpacing only matters when chunk is false, since trimming is skipped in chunk mode.
    /// </summary>
    private readonly float minSpacing;
    private readonly bool chunk;
    /// <summary>
    /// Enables the crossing check in envelopePoints; the constructor sets it true.
    /// </summary>
    private bool trimming0Enabled;


    public QuadEnvelopeFitter(int _fillern, float _fillerAlpha, float _alpha2, float _c2, float _pressureMultiplier, float _pressureOffset, float _minSpacing, bool _chunk) {
      fillern            = _fillern;
      fillerAlpha        = _fillerAlpha;
      alpha2             = _alpha2;
      c2                 = _c2;
      pressureMultiplier = _pressureMultiplier;
      pressureOffset     = _pressureOffset;
      minSpacing         = _minSpacing;
      chunk              = _chunk;
      trimming0Enabled   = true;
    }


    /// <summary>
    /// n is the number of points to use; indexing past the end of points or pressures throws. The
    /// result is a new path filled by quadEnvelope.
    /// </summary>
    public SWFGraphicsPath fit(PointF[] points, float[] pressures, int n) {
      SWFGraphicsPath result = new SWFGraphicsPath();
      quadEnvelope(
        interleave(points), pressures,
        0, n,
        fillern, fillerAlpha, alpha2, c2,
        minSpacing, trimming0Enabled, chunk,
        result);
      return result; 
    }

    /// <summary>
    /// Linear map from pressure to offset distance: with offset 1 and multiplier 4, pressure 0.5
    /// gives 3, and the envelope point sits that far from its centre point.
    /// </summary>
    float pressureToWidth(float pressure) {
      return pressureOffset + pressureMultiplier*pressure;
    }

    /**
     * Computes the left- and right-bounding points of the given stroke. Note that this
     * is not a real envelope, since it doesn't draw around the first and last points of
     * the strokes.
     *
     * @param _outSamples
     *                Envelope points that are ouput. This 2D <bold>array</bold> holds
     *                2 float arrays Left/right[2*i : 2*i+1]
     *                {left/right}{x/y} of the set of {left/right} envelope points in order.
     */
     void envelopePoints(
         float[] samples, float[] pressures, int samplesOffset, int samplesn,
         int fillern, float fillerAlpha,
         float[][] _outSamples, int[] _outSamplesOffset, bool trimming0Enabled)
         {

      // With fillern fixed at 0, env holds a single x,y pair per sample.
      float[] env = new float[(fillern+1)<<1];

      // Pass 0 walks the samples forward and fills _outSamples[0]; pass 1 walks them backward and
      // fills _outSamples[1] but writes by the loop counter i, so that side is stored
      // end-to-start.
      for(int leftSizedef = 0;leftSizedef <= 1;++leftSizedef) {
        bool isLeft = 1 == leftSizedef;
        
        float[] outSamples = _outSamples[leftSizedef];
        int outSamplesOffset = _outSamplesOffset[leftSizedef];

        float ox = 0, oy = 0, ex = 0, ey = 0;

        for(int i = 0; i < samplesn; ++i) {
          int i2 = isLeft? reverseIndex(i, samplesn): i;
          int ix = (i2+samplesOffset)<<1;

          float x1 = samples[ix  ];
          float y1 = samples[ix+1];
          // At the ends the missing neighbour is replaced by the point itself, so the tangent
          // there comes from the one real neighbour.
          float x0 = i2 <= 0        ? x1 : samples[ix-2];
          float y0 = i2 <= 0        ? y1 : samples[ix-1];
          float x2 = samplesn-1<=i2 ? x1 : samples[ix+2];
          float y2 = samplesn-1<=i2 ? y1 : samples[ix+3];
          
          // Swapping the neighbours on the backward pass reverses the tangent, which turns the
          // perpendicular offset in _env_sample to the other side of the stroke.
          if(isLeft) {
            float xt = x0;
            float yt = y0;
            x0 = x2;
            y0 = y2;
            x2 = xt;
            y2 = yt;
          }

          // Pressure is looked up by the original index i2, so it stays with its point on both
          // passes.
          float height1 = pressureToWidth(pressures[i2]);
          _env_sample(x0,y0, x1,y1, x2,y2, -1,-1, env, fillern, fillerAlpha, height1, -1);

          for(int j = 0; j <= fillern; ++j) {
            int jj = j<<1;

            //Look ahead to next point j: ox,oy,ex,ey
            float ox2 = env[jj  ];
            float oy2 = env[jj+1];

            // With fillern 0, jj is 0 and ii is simply 2*(i+outSamplesOffset).
            int ii = (jj+(i+outSamplesOffset))<<1;

            //Trim by looking back at the previous generated line, and if there is a
            //  collision, replace the current envelope point with the last one.
            if(!trimming0Enabled || 0 == i ||
                !isUnityIntersection(ox,oy, ex,ey, x1,y1, ox2,oy2)) {
              outSamples[ii  ] = env[jj  ];
              outSamples[ii+1] = env[jj+1];
            } else {
              // The check asks whether the previous centre-to-envelope segment crosses the current
              // one; the i == 0 guard keeps ii-2 from pointing before the first slot.
              outSamples[ii  ] = outSamples[ii  -2];
              outSamples[ii+1] = outSamples[ii+1-2];
            }

            // The next crossing test uses this sample's centre and raw envelope point, not the
            // possibly replaced output.
            ox = x1;
            oy = y1;
            
            ex = ox2;
            ey = oy2;
          }//envelope fillers
        }//geometry points
      }//sides
    }
    /// <summary>
    /// Pushes x1,y1 by height1 along the normal (-my, mx) of the unit direction from the previous
    /// to the next point; x3, y3 and height2 are not read. For neighbours (0,0) and (2,0) around
    /// (1,0), height 3 and positive alpha the result is (1,3); with the neighbours swapped it is
    /// (1,-3).
    /// </summary>
    static void _env_sample(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3,
        float[] envSamples, int fillern, float alpha, float height1, float height2) {

      if(0 != fillern) {
        throw new ArgumentException("Currently fillern > 0 is not supported.");
      }
      float[] m = new float[]{
          alpha*(x2-x0),
          alpha*(y2-y0) };
      norm(m);

      envSamples[0] = x1 + height1 * (-m[1]);
      envSamples[1] = y1 + height1 * ( m[0]);
    }
    void quadEnvelope(float[] samples, float[] pressures, int samplesOffset, int samplesn, int fillern, float fillerAlpha, float quadAlpha, float quadc, float minSpacing, bool trimming0Enabled, bool chunk, SWFGraphicsPath gpath) {
      
      // Output points per side: one per sample times fillern+1.
      int envsn = samplesn*(fillern+1);
      float[][] envs = new float[2][]{new float[envsn<<1], new float[envsn<<1]};
      envelopePoints(samples, pressures, samplesOffset, samplesn, fillern, fillerAlpha, envs, new int[]{0, 0}, trimming0Enabled);

      int size0, size1;
      // Chunk mode keeps every envelope point so both sides have equal counts and their segments
      // pair up; otherwise each side is thinned on its own.
      if(chunk) {
        size0 = samplesn; size1 = samplesn;
      } else {
        size0 = trimSimilar(envs[0], samplesOffset, samplesn, minSpacing);
        size1 = trimSimilar(envs[1], samplesOffset, samplesn, minSpacing);
      }

      SWFGraphicsPath gpath_;

      // Chunk mode builds the outline in a scratch path first, because it is read back segment by
      // segment below.
      if(false == chunk) {
        gpath_ = gpath;
      } else {
        gpath_ = new SWFGraphicsPath();
      }

      gpath_.MoveTo(new PointF(envs[0][0],envs[0][1]));
      bool complete0 = quadSpline(envs[0], 0, size0, quadAlpha, quadc, gpath_, false);

      // envs[1] is stored in reverse, so its first point lies at the far end of the stroke, next
      // to where the first side ended.
      gpath_.LineTo(new PointF(envs[1][0],envs[1][1]));
      bool complete1 = quadSpline(envs[1], 0, size1, quadAlpha, quadc, gpath_, false);

      gpath_.Close();

      //Unravel loop for chunk printing.
      if(chunk) {
        // With 3 or fewer points the sides were drawn as straight lines, the segment layout below
        // does not hold, and the whole outline is appended as one closed shape.
        if(!complete0 || !complete1) {
          gpath.Append(gpath_);
          return;
        }

        // With n samples per side the scratch path holds MoveTo, 2n-4 quads, LineTo, 2n-4 quads
        // and Close, so Size is 4n-5. Frame i runs over the first side's quads and Size-1-i over
        // the second side's in reverse; for n = 4, Size is 11 and frames 1 to 4 pair with 9 down
        // to 6, each pair becoming one closed four-edge piece.
        for(int i = 1; i < gpath_.Size/2; ++i) {
          PointF[] icontrols0 = new PointF[2];
          PointF[] icontrols1 = new PointF[2];
          
          int indexi = (gpath_.Size-1)-i;
          PointF geti0Start = gpath_.GetStartPoint(i);
          gpath_.GetCoords(i, icontrols0);
          PointF geti1Start = gpath_.GetStartPoint(indexi);
          gpath_.GetCoords(indexi, icontrols1);

          gpath.MoveTo(geti0Start);
          gpath.QuadTo(icontrols0[0], icontrols0[1]);
          gpath.LineTo(geti1Start);
          gpath.QuadTo(icontrols1[0], icontrols1[1]);
          gpath.Close();
        }
      }
    }
    /// <summary>
    /// Draws a polyline from the second point on, assuming the pen already stands at the first
    /// unless moveTo is set.
    /// </summary>
    public static void lines(float[] samples, int samplesOffset, int samplesn, SWFGraphicsPath gpath, bool moveTo) {
      if(moveTo) {
        gpath.MoveTo(new PointF(samples[samplesOffset<<1], samples[(samplesOffset<<1)+1]));
      }

      for(int i = 1; i < samplesn; ++i) {
        int ix = (i+samplesOffset)<<1;
        gpath.LineTo(new PointF(samples[ix], samples[ix+1]));
      }
    }
    /// <summary>
    /// Smooths the points into quadratic segments from p0 through the last point, starting at the
    /// current pen position unless moveTo is set. With 3 or fewer points it draws straight lines
    /// and returns false; otherwise it returns true.
    /// </summary>
    public static bool quadSpline(float[] samples, int samplesOffset, int samplesn, float alpha, float c, SWFGraphicsPath gpath, bool moveTo) {
      if(samplesn <= 3) {
        lines(samples, samplesOffset, samplesn, gpath, moveTo);
        return false;
      }

      float[] frame0 = new float[3];
      float[] frame1 = new float[3];
      float[] m1 = new float[2];
      float[] m2 = new float[2];

      if(moveTo) {
        gpath.MoveTo(new PointF(samples[samplesOffset<<1], samples[(samplesOffset<<1)+1]));
      }

      int m1prex = (samplesOffset  )<<1;
      int m1prey = m1prex+1;
      int m2post1x = (samplesOffset+1)<<1;
      int m2post1y = m2post1x+1;
      int m2post2x = (samplesOffset+2)<<1;
      int m2post2y = m2post2x+1;

      // First segment, p0 to p1: the tangent at p1 runs from p0 to p2, and the control point sits
      // half that tangent behind p1.
      _quadSpline_m(alpha, c, (samples[m2post2x]-samples[m1prex]), (samples[m2post2y]-samples[m1prey]), m1);
      _quadSpline_openAround(m1[0], m1[1], samples[m2post1x], samples[m2post1y], gpath);

      // Each pass covers p(i) to p(i+1) with two quads: the first control point is p(i)+m1/2 and
      // the second p(i+1)-m2/2, and the curves meet at their midpoint, so the direction is
      // continuous there.
      for(int i = 1; i < samplesn-2; i++) {
        int hix = (i-1+samplesOffset)<<1;
        int hiy = hix+1;
        int hjx = i+samplesOffset<<1;
        int hjy = hjx+1;
        int hkx = (i+1+samplesOffset)<<1;
        int hky = hkx+1;
        int hlx = (i+2+samplesOffset)<<1;
        int hly = hlx+1;

        _quadSpline_m(alpha, c, (samples[hkx]-samples[hix]), (samples[hky]-samples[hiy]), m1);
        _quadSpline_m(alpha, c, (samples[hlx]-samples[hjx]), (samples[hly]-samples[hjy]), m2);
        _quadSpline_frame(m1[0], m2[0], samples[hjx], samples[hkx], frame0);
        _quadSpline_frame(m1[1], m2[1], samples[hjy], samples[hky], frame1);
        gpath.QuadTo(new PointF(frame0[0], frame1[0]), new PointF(frame0[1], frame1[1]));
        gpath.QuadTo(new PointF(frame0[2], frame1[2]), new PointF(samples[hkx], samples[hky]));
      }


      int tailm1x = (samplesn-3+samplesOffset)<<1;
      int tailm1y = tailm1x+1;
      int tailm2x = (samplesn-2+samplesOffset)<<1;
      int tailm2y = tailm2x+1;
      int tailpostx = (samplesn-1+samplesOffset)<<1;
      int tailposty = tailpostx+1;

      // The last segment, p(n-2) to p(n-1), scales the chord p(n-3) to p(n-1) by alpha directly,
      // without the c exponent of _quadSpline_m.
      _quadSpline_closeAround(
          alpha*(samples[tailpostx]-samples[tailm1x]),
          alpha*(samples[tailposty]-samples[tailm1y]),
          samples[tailm2x], samples[tailm2y], samples[tailpostx], samples[tailposty], gpath);
      return true;
    }
    /// <summary>
    /// Builds a tangent along d of length alpha*|d|^c: d = (3,4), alpha 0.5 and c 1 give length 2.5
    /// and m = (1.5,2). A zero d yields a zero tangent instead of dividing by zero.
    /// </summary>
    static void _quadSpline_m(float alpha, float c, float dx, float dy, float[] m) {
      if(0 == dx && 0 == dy) {
        m[0] = m[1] = 0;
        return;
      }

      float norm = (float) (Math.Pow(dx*dx+dy*dy, 0.5));
      float ix = dx/norm;
      float iy = dy/norm;

      float t = alpha*(float) Math.Pow(norm, c);
      m[0] = ix*t;
      m[1] = iy*t;
    }
    /// <summary>
    /// One axis of the two-quad split: with v1 0, v2 10, m1 4 and m2 4 the controls are 2 and 8 and
    /// the shared midpoint is 5.
    /// </summary>
    static void _quadSpline_frame(float m1, float m2, float v1, float v2, float[] rst) {
      rst[0] = 0.5f * (m1 + 2*v1);
      rst[2] = 0.5f * (-m2 + 2*v2);
      rst[1] = 0.5f * (rst[0] + rst[2]);
    }
    /// <summary>
    /// Quad into x1,y1 whose control point lies half the tangent ahead of x0,y0.
    /// </summary>
    static void _quadSpline_closeAround(
        float mx, float my,
        float x0, float y0,
        float x1, float y1,
        SWFGraphicsPath gpath) {
      float qx = x0+0.5f*mx;
      float qy = y0+0.5f*my;
      gpath.QuadTo(new PointF(qx,qy), new PointF(x1,y1));
    }
    /// <summary>
    /// Quad ending at x1,y1 whose control point lies half the tangent back, so the curve arrives
    /// along m.
    /// </summary>
    static void _quadSpline_openAround(
        float mx, float my,
        float x1, float y1,
        SWFGraphicsPath gpath) {
      float qx = x1-0.5f*mx;
      float qy = y1-0.5f*my;
      gpath.QuadTo(new PointF(qx,qy), new PointF(x1,y1));
    }
  }
}
