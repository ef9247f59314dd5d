/*
 * Adds a list of child objects on top of KObject. Binary serialization stores the children under
 * "children" next to the base fields. The OpenKsk format carries only the base KObject data, in a
 * section opened and closed with the base type, and import accepts nothing but a "kobject" entry.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using ALDEREN.KSketch.OpenKsk;

namespace ALDEREN.KSketch.Model
{
    [Obsolete("No longer used.")]
    [Serializable()]
    public class KGroup : KObject, OpenKskExportable, OpenKskImportable
    {
        /// <summary>
        /// An untyped list that is serialized as is and handed out directly by Children, so callers
        /// can change it.
        /// </summary>
        private ArrayList children;

        public KGroup(int _id)
            : base(_id)
        {
            this.children = new ArrayList();
        }
        public ArrayList Children
        {
            get
            {
                return this.children;
            }
        }

        //De-Serialization Constructor
        protected KGroup(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.children = (ArrayList)info.GetValue("children",
                typeof(ArrayList));
        }
        //Serialization function.
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("children", this.children);
        }

        /// <summary>
        /// Cloning is not supported, and every call throws.
        /// </summary>
        public override object Clone(ALDEREN.KSketch.Util.KIdGenerator idgen)
        {
            throw new InvalidOperationException();
        }

        public override void OpenKskExport(OpenKskExporter exporter)
        {
            // BaseType here is KObject; it labels the section that holds the inherited fields.
            Type ourbase = typeof(KGroup).BaseType;
            exporter.OpenBase(ourbase);
            base.OpenKskExport(exporter);
            exporter.CloseBase(ourbase);
        }

        public override void OpenKskImport(OpenKskImporter importer)
        {
            Object myLevel = importer.StartLevel();
            while (importer.Next(myLevel))
            {
                String key = importer.Name;
                if ("kobject" == key)
                {
                    importer.StepIn();
                    base.OpenKskImport(importer);
                    importer.StepOut();
                }
                else
                {
                    // Any key other than "kobject" stops the import with ArgumentException.
                    throw new ArgumentException();
                }
            }
        }
    }
}
