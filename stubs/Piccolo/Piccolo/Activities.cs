// Stand-in for Piccolo.NET (UMD.HCIL.Piccolo.Activities, UMD.HCIL.Piccolo.AnimatorNS): PActivity
// holds a duration and step rate in ms (-1 duration: unbounded). AnimatorNS is only imported.
namespace UMD.HCIL.Piccolo.Activities
{
	public class PActivity
	{
		private long duration, stepRate;

		public PActivity(long duration, long stepRate)
		{
			this.duration = duration;
			this.stepRate = stepRate;
		}

		public long Duration { get { return duration; } }

		public long StepRate { get { return stepRate; } }
	}
}

namespace UMD.HCIL.Piccolo.AnimatorNS
{
	internal class AnimatorNamespace { }
}
