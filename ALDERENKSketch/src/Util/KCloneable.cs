/*
 * Extends ICloneable with cloning from an id generator and a default generator.
 */
using System;

namespace ALDEREN.KSketch.Util
{
    public interface KCloneable : ICloneable
    {
        KIdGenerator GetDefaultIdGenerator();
        object Clone();
        object Clone(KIdGenerator idgen);
    }
}
