/*
 * Describes an interactor by type, center and rotation, held in a private SharedIData object that
 * copies share rather than duplicate. The copy constructor and Clone reuse the same SharedIData,
 * so setting Center, Rotation or Type through any copy changes it for every holder. Binary
 * serialization writes that object as "data". A formatter that keeps object identity within a
 * graph restores the sharing for holders read back together. OpenKsk export gives the object to
 * the exporter for an id and writes only that id, and import looks the id up to restore the same
 * sharing.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using ALDEREN.KSketch.OpenKsk;

namespace ALDEREN.KSketch.Model
{
	[Serializable()]
    public class KInteractorData : ISerializable, ICloneable, OpenKskExportable, OpenKskImportable
	{
        [Serializable()]
        private class SharedIData : ISerializable, OpenKskExportable, OpenKskImportable
        {    
            /// <summary>
            /// Set to KInteractorType.Default by the constructor; only setters and imports change
            /// it.
            /// </summary>
            public KInteractorType Type;
            public PointF Center;
            public float Rotation;

            public SharedIData(PointF _center, float _rotation)
            {
                Type = KInteractorType.Default;
                Center = _center;
                Rotation = _rotation;
            }

            //De-Serialization Constructor
            protected SharedIData(SerializationInfo info, StreamingContext context)
            {
                // Type is stored as the enum member's name and parsed back. A name with no
                // matching member makes Enum.Parse throw ArgumentException.
                String typestring = (String)info.GetValue("Type",
                    typeof(String));
                Type = (KInteractorType)(Enum.Parse(typeof(KInteractorType), typestring));
                Center = (PointF)info.GetValue("Center", typeof(PointF));
                Rotation = info.GetSingle("Rotation");
            }
            //Serialization function.
            public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("Type", Type.ToString());
                info.AddValue("Center", this.Center);
                info.AddValue("Rotation", this.Rotation);
            }

            #region Open Ksk Export/Import

            public virtual void OpenKskExport(OpenKskExporter exporter)
            {
                exporter.Item("type", Enum.GetName(typeof(KInteractorType), Type));
                exporter.Item("center", Center);
                exporter.Item("rotation", Rotation);
            }
            /// <summary>
            /// Keys may come in any order. An unknown key throws ArgumentException, and a missing
            /// key leaves the field's earlier value.
            /// </summary>
            public virtual void OpenKskImport(OpenKskImporter importer)
            {
                Object myLevel = importer.StartLevel();
                while (importer.Next(myLevel))
                {
                    String key = importer.Name;
                    if ("type" == key)
                    {
                        String typestring = importer.ReadBody();
                        Type = (KInteractorType)(Enum.Parse(typeof(KInteractorType), typestring));
                    }
                    else if ("center" == key)
                    {
                        this.Center = OpenKskEnvironment.UnFormatPoint(importer.ReadBody());
                    }
                    else if ("rotation" == key)
                    {
                        this.Rotation = OpenKskEnvironment.UnFormatFloat(importer.ReadBody());
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
                }
            }
            public void FinishImport(OpenKskImporter importer)
            {
            }
            #endregion  // Open Ksk Export/Import
        }
        private SharedIData data;
        public static KInteractorData CreateDefaultInteractorData()
        {
            return new KInteractorData(PointF.Empty, 0);
        }

        /// <summary>
        /// Returned as Object because SharedIData is private. The result is a new instance with an
        /// empty center and zero rotation.
        /// </summary>
        public static Object CreateDefaultSharedInteractorData()
        {
            return new SharedIData(PointF.Empty, 0);            
        }
        public KInteractorData(PointF center, float rotation)
        {
            data = new SharedIData(center, rotation);
        }
        /// <summary>
        /// Shares toCopy's data object instead of copying it.
        /// </summary>
        public KInteractorData(KInteractorData toCopy)
        {
            data = toCopy.data;
        }
        public KInteractorType Type
        {
            get
            {
                return data.Type;
            }
            set
            {
                data.Type = value;
            }
        }
        public PointF Center
        {
            get
            {
                return data.Center;
            }
            set
            {
                data.Center = value;
            }
        }
        public float Rotation
        {
            get
            {
                return data.Rotation;
            }
            set
            {
                data.Rotation = value;
            }
        }
        
        //De-Serialization Constructor
        protected KInteractorData(SerializationInfo info, StreamingContext context)
        {
            // Tries the shared-object layout first. When "data" is absent, GetValue throws
            // SerializationException and the values come from separate "center" and "rotation"
            // entries.
            try
            {
                data = (SharedIData)info.GetValue("data", typeof(SharedIData));
            }
            catch (SerializationException)
            {
                // "center" must be present here or the exception escapes; a missing rotation
                // leaves 0.
                PointF center = (PointF)info.GetValue("center",
                    typeof(PointF));
                float rotation = 0;
                try
                {
                    rotation = info.GetSingle("rotation");
                }
                catch (SerializationException) { }
                data = new SharedIData(center, rotation);
            }
        }
        
        //Serialization function.
        public virtual void GetObjectData(SerializationInfo info, 
	            StreamingContext context)
        {
            info.AddValue("data", this.data);
        }

        public virtual string ParamString
        {
            get
            {
                // The number after the arrow is the shared object's hash, so instances that share
                // data show the same value there.
                return string.Format("{0}:{1}->{2} C:({3}, {4}) R:{5} <{6}>",
                GetType().Name, GetHashCode(), data.GetHashCode(), data.Center.X, data.Center.Y, data.Rotation, data.Type);
            }
        }

        public override string ToString()
        {
            return ParamString;
        }

        /// <summary>
        /// A shallow copy: the clone shares this instance's SharedIData.
        /// </summary>
        public object Clone()
        {
            KInteractorData clone = new KInteractorData(this);
            return clone;
        }

        #region Open Ksk Export/Import

        public virtual void OpenKskExport(OpenKskExporter exporter)
        {
            // Only the id the exporter returns is written here, not the fields of data.
            int myId = exporter.EnqueueSharedInteractorData(data);
            exporter.Item("shared_idata_id", myId);
        }

        public virtual void OpenKskImport(OpenKskImporter importer)
        {
            Object myLevel = importer.StartLevel();
            while (importer.Next(myLevel))
            {
                String key = importer.Name;
                if ("shared_idata_id" == key)
                {
                    int sharedIDataId = OpenKskEnvironment.UnFormatInt(importer.ReadBody());
                    // Replaces data with the object the importer holds for that id, so instances
                    // read with the same id share one SharedIData again. The cast throws if that
                    // object is not a SharedIData.
                    this.data = (SharedIData)importer.GetSharedInteractorData(sharedIDataId);
                }
                else
                {
                    throw new ArgumentException();
                }
            }
        }
        public void FinishImport(OpenKskImporter importer)
        {
        }
        #endregion  // Open Ksk Export/Import
    }
}
