/*
 * Enumerates fix modes; Style has the same value as PlanChange, so the two compare equal.
 */
namespace ALDEREN.KSketch.Util
{
    public enum FixMode
	{
        PlanChange,
        Paste,
		AddStroke,
        Empty,
        Style = PlanChange
	}
}
