using System;

namespace ALDEREN.KSketch.Model
{
	/// <summary>
	/// A range of time given by its start and end times, read by KChangeList.GetIntersection.
	/// </summary>
	[Serializable]
	public class KTimeRange
	{
		private int startTime;
		private int endTime;

		public KTimeRange(int startTime, int endTime)
		{
			this.startTime = startTime;
			this.endTime = endTime;
		}

		public int StartTime
		{
			get { return startTime; }
		}

		public int EndTime
		{
			get { return endTime; }
		}
	}
}
