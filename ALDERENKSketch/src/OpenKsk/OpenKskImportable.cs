/*
 * Import contract with two calls that both take the importer: OpenKskImport and FinishImport.
 */
namespace ALDEREN.KSketch.OpenKsk
{
    public interface OpenKskImportable
    {
        void OpenKskImport(OpenKskImporter importer);
        void FinishImport(OpenKskImporter importer);
    }
}
