/*
 * Adapts a PInkAttributes instance to OpenKsk. Export writes each pen setting as a named item, and
 * import reads the same items back, in any order, into the wrapped instance. Enum settings are
 * written as their member names. FinishImport has nothing left to resolve.
 */
using System;
using Microsoft.Ink;
using ALDEREN.KSketch.OpenKsk;
using UMD.HCIL.PiccoloX.Util;

namespace ALDEREN.KSketch.OpenKsk
{
	public class PInkAttributesImporterExporter : OpenKskImportable, OpenKskExportable
	{

		/// <summary>
		/// The instance being written or filled; import changes it in place and creates nothing
		/// new.
		/// </summary>
		private PInkAttributes inkAttributes;

		private String PROPERTY = "property";

		public PInkAttributesImporterExporter(PInkAttributes _inkAttributes)
		{
			inkAttributes = _inkAttributes;
		}

		public virtual void OpenKskExport(OpenKskExporter exporter)
		{
			exporter.Item("anti_aliased", inkAttributes.AntiAliased);
			exporter.Item("color", inkAttributes.Color);
			exporter.Item("fit_to_curve", inkAttributes.FitToCurve);
			exporter.Item("height", inkAttributes.Height);
			exporter.Item("ignore_pressure", inkAttributes.IgnorePressure);
			// Pen tip and raster operation are written by enum name, and import parses those names
			// case-insensitively.
			exporter.Item("pen_tip", System.Enum.GetName(typeof(PenTip), inkAttributes.PenTip));
			exporter.Item("raster_op", System.Enum.GetName(typeof(RasterOperation), inkAttributes.RasterOperation));
			exporter.Item("transparency", inkAttributes.Transparency);
			exporter.Item("width", inkAttributes.Width);
		}

		public virtual void OpenKskImport(OpenKskImporter importer)
		{
			object level = importer.StartLevel();
			// Loops over sibling items at the current depth; the caller has already stepped into
			// the ink attributes element.
			while ( importer.Next(level) )
			{
				string name = importer.Name;
				if ( "anti_aliased" == name )
				{
					inkAttributes.AntiAliased = OpenKskEnvironment.UnFormatBool(importer.ReadBody());
				} else if ( "color" == name ) {
					inkAttributes.Color = OpenKskEnvironment.UnFormatColor(importer.ReadBody());
				} else if ( "fit_to_curve" == name ) {
					inkAttributes.FitToCurve = OpenKskEnvironment.UnFormatBool(importer.ReadBody());
				} else if ( "height" == name ) {
					inkAttributes.Height = OpenKskEnvironment.UnFormatFloat(importer.ReadBody());
				} else if ( "width" == name ) {
					inkAttributes.Width = OpenKskEnvironment.UnFormatFloat(importer.ReadBody());
				} else if ( "ignore_pressure" == name ) {
					inkAttributes.IgnorePressure = OpenKskEnvironment.UnFormatBool(importer.ReadBody());
				} else if ( "pen_tip" == name ) {
					inkAttributes.PenTip = (PenTip) System.Enum.Parse(typeof(PenTip), importer.ReadBody(), true);
				} else if ( "raster_op" == name ) {
					inkAttributes.RasterOperation = (RasterOperation) System.Enum.Parse(typeof(RasterOperation), importer.ReadBody(), true);
				} else if ( "transparency" == name ) {
					inkAttributes.Transparency = OpenKskEnvironment.UnFormatByte(importer.ReadBody());
				} else {
					// Any item name not handled above throws, so a file with an extra setting
					// cannot be imported.
					throw new System.ArgumentException("Unkown tag: " + name);
				}
			}
		}

		public virtual void FinishImport(OpenKskImporter importer)
		{
		}
	}
}
