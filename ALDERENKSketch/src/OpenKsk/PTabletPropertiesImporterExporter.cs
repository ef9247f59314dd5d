/*
 * Adapts PTabletProperties to OpenKsk. Export writes the ink-to-device scale and then one property
 * element per tablet property, holding its GUID as bytes, its range, its resolution and its units
 * by name. Import rebuilds the property list from those elements, and an unknown item name throws
 * at either level.
 */
using System;
using System.Collections;
using Microsoft.Ink;
using ALDEREN.KSketch.OpenKsk;
using UMD.HCIL.PiccoloX.Util;

namespace ALDEREN.KSketch.OpenKsk
{
	public class PTabletPropertiesImporterExporter : OpenKskExportable, OpenKskImportable
	{

		private PTabletProperties tprops;

		private string PROPERTY = "property";

		public PTabletPropertiesImporterExporter(PTabletProperties _tprops)
		{
			tprops = _tprops;
		}

		public virtual void OpenKskExport(OpenKskExporter exporter)
		{
			exporter.Item("i2dscale", tprops.InkToDeviceScale);

			foreach ( PTabletProperty p in tprops.PropertiesList )
			{
				exporter.OpenTag(PROPERTY);
				exporter.Item("id", p.Id.ToByteArray());
				exporter.Item("property_name", p.PropertyName);
				exporter.Item("maximum", p.Maximum);
				exporter.Item("minimum", p.Minimum);
				exporter.Item("resolution", p.Resolution);
				exporter.Item("units", System.Enum.GetName(typeof(TabletPropertyMetricUnit), p.Units));
				exporter.CloseTag(PROPERTY);
			}
		}

		public virtual void OpenKskImport(OpenKskImporter importer)
		{
			// Import collects a fresh list and assigns it at the end, so the wrapped instance's
			// earlier properties are replaced, not merged.
			ArrayList plist = new ArrayList();

			Object level = importer.StartLevel();
			while ( importer.Next(level) )
			{
				string name = importer.Name;
				if ( PROPERTY == name )
				{
					// Defaults for items a property element leaves out: an empty GUID, a range of
					// 0 to 0, a resolution of 1 and the zero unit value.
					Guid guid = Guid.Empty;
					int maximum = 0;
					int minimum = 0;
					float resolution = 1;
					TabletPropertyMetricUnit units = 0;

					// Property fields sit one level deeper, so this StepIn is paired with the
					// StepOut before the property is built.
					importer.StepIn();
					Object l = importer.StartLevel();

					while ( importer.Next(l) )
					{
						name = importer.Name;
						if ( "id" == name )
						{
							// Decodes the bytes written from Guid.ToByteArray; the Guid
							// constructor needs exactly 16 bytes.
							guid = new Guid(OpenKskEnvironment.UnFormatBytes(importer.ReadBody()));
						} else if ( "property_name" == name ) {
							// Not used.
						} else if ( "maximum" == name ) {
							maximum = OpenKskEnvironment.UnFormatInt(importer.ReadBody());
						} else if ( "minimum" == name ) {
							minimum = OpenKskEnvironment.UnFormatInt(importer.ReadBody());
						} else if ( "resolution" == name ) {
							resolution = OpenKskEnvironment.UnFormatFloat(importer.ReadBody());
						} else if ( "units" == name ) {
							units = (TabletPropertyMetricUnit) System.Enum.Parse(typeof(TabletPropertyMetricUnit), importer.ReadBody(), true);
						} else {
							throw new ArgumentException();
						}
					}
					importer.StepOut();

					plist.Add(new PTabletProperty(guid, maximum, minimum, resolution, units));
				} else if ( "i2dscale" == name ) {
					tprops.InkToDeviceScale = OpenKskEnvironment.UnFormatPoint(importer.ReadBody());
				} else {
					throw new ArgumentException();
				}
			}

			tprops.PropertiesList = plist;
		}

		public virtual void FinishImport(OpenKskImporter importer)
		{
		}
	}
}
