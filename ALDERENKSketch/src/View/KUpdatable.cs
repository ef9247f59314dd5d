/*
 * Contract for nodes that redraw themselves for a time index on a canvas, optionally with an
 * overrides table.
 */
using System.Collections;

using ALDEREN.KSketch.Components;

namespace ALDEREN.KSketch.View
{
    public interface KUpdatable
    {
        void Update(KCanvas canvas, int time);
        void Update(KCanvas canvas, int time, Hashtable overrides);
    }
}
