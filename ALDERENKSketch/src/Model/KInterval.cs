using System;

namespace ALDEREN.KSketch.Model
{
	/// <summary>
	/// A half-open span of time, [Start, End). A zero-length interval (Start == End) stands for an
	/// instant; like KObject.Overlaps, overlap tests count two spans with the same start as
	/// overlapping, so an instant overlaps the time it happens at.
	/// </summary>
	[Serializable]
	public class KInterval : IComparable
	{
		private int start;
		private int end;

		public KInterval(int start, int end)
		{
			this.start = start;
			this.end = end;
		}

		public int Start
		{
			get { return start; }
			set { start = value; }
		}

		public int End
		{
			get { return end; }
			set { end = value; }
		}

		/// <summary>
		/// Start &lt;= time &lt; End, so an instant contains no time.
		/// </summary>
		public bool Contains(int time)
		{
			return start <= time && time < end;
		}

		public bool Contains(KInterval other)
		{
			return start <= other.start && other.end <= end;
		}

		public bool Overlaps(int time)
		{
			return Overlaps(new KInterval(time, time));
		}

		public bool Overlaps(KInterval other)
		{
			return (start < other.end && other.start < end) || start == other.start;
		}

		/// <summary>
		/// The smallest interval covering both.
		/// </summary>
		public KInterval Union(KInterval other)
		{
			return new KInterval(Math.Min(start, other.start), Math.Max(end, other.end));
		}

		/// <summary>
		/// The common part; disjoint intervals give an empty interval at the later start.
		/// </summary>
		public KInterval Intersect(KInterval other)
		{
			int s = Math.Max(start, other.start);
			return new KInterval(s, Math.Max(s, Math.Min(end, other.end)));
		}

		/// <summary>
		/// Orders by start, then by end, as KObject.TIME_COMPARER does.
		/// </summary>
		public int CompareTo(object obj)
		{
			KInterval other = (KInterval)obj;
			int ret = start.CompareTo(other.start);
			if (ret == 0) ret = end.CompareTo(other.end);
			return ret;
		}

		public override string ToString()
		{
			return string.Format("[{0}, {1})", start, end);
		}
	}
}
