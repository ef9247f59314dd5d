/*
 * Supplies integer IDs through a single GenerateUniqueID call.
 */
namespace ALDEREN.KSketch.Util
{
    public interface KIdGenerator
    {
        int GenerateUniqueID();
    }
}
