/*
 * Export contract: an implementer writes itself out through the given OpenKskExporter.
 */
namespace ALDEREN.KSketch.OpenKsk
{
    public interface OpenKskExportable
    {
        void OpenKskExport(OpenKskExporter exporter);
    }
}
