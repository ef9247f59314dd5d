/*
 * Enumerates interactor kinds; Default is the only named member, so every named value is Default.
 */
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Events;

using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Operations;

namespace ALDEREN.KSketch.Model
{
    public enum KInteractorType
    {
        Default
    }
}
