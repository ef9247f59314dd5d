/*
 * A Piccolo activity that stores a canvas and passes -1 and 20 to PActivity, adding no step
 * behavior.
 */
using ALDEREN.KSketch.Components;
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Activities;

namespace ALDEREN.KSketch.Events
{
	public class KAnimationActivity:PActivity
	{
        private KCanvas canvas;

        public KAnimationActivity(KCanvas canvas)
            : base(-1, 20)
        {
            this.canvas = canvas;
        }
    }
}
