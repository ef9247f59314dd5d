/*
 * Keeps a persistent log of user interactions. The constructor loads the previously saved log from
 * the user's application data folder, or starts a new one. Add appends an entry to that log and to
 * the current model's session events, and marks the log dirty. Save then captures the session with
 * version, tablet and start-time details and, when the app state asks for logs, writes both a
 * serialized copy and a text export. SaveSession separately writes the current session as text
 * beside the open .ksk file. The file errors caught here are written to the console rather than
 * rethrown.
 */
namespace ALDEREN.KSketch.Util
{
    using System;
    using System.Xml.Serialization;
    using System.IO;
    using System.Security.Policy;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Runtime.Serialization.Formatters;
    using ALDEREN.KSketch.Operations;
    using ALDEREN.KSketch.Model;
    using ALDEREN.KSketch.Components;

    public class KLogger
    {
        public static bool PRINT_DEBUGGING_INFO = false;
        /// <summary>
        /// Loaded once in the constructor and never null afterwards, because LoadLog falls back to
        /// an empty KLog.
        /// </summary>
        private KLog log;
        private KAppState _appState;
        /// <summary>
        /// Start of the session being recorded; reset after each Save so the next capture covers
        /// only later activity.
        /// </summary>
        private DateTime _sessionStartTime;
        /// <summary>
        /// Set by Add and cleared by Save, so Save does nothing unless an entry was added since the
        /// last save.
        /// </summary>
        private bool _dirty;

        public static String GetKUsrPath()
        {
            // Paths are built with backslash separators, so the result is a Windows-style path.
            String loc = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Stripping the trailing separator keeps the appended "\k-sketch" from producing a
            // doubled backslash.
            if (loc.EndsWith("\\")) //On Vista, user's location has ending slash
                loc = loc.Remove(loc.Length - 1, 1);
            return loc + @"\k-sketch";
        }

        public static String GetKLogPath()
        {
            return GetKUsrPath() + @"\logs";
        }

        public KLogger(KAppState appState)
        {
            _appState = appState;
            log = LoadLog();
            _sessionStartTime = DateTime.Now;
            _dirty = false;
        }

        //////////////////////////////////////////////////////////////////////////

        #region Properties

        public bool SessionEmpty
        {
            get
            {
                // True when the log's current session has no entries, as counted by KLog.
                return log.SessionEntryCount == 0;
            }
        }

        public String LogFileName
        {
            get
            {
                return this.LogDir + @"\K-Sketch-Interactions.log";
            }
        }

        public String ExportLogFileName
        {
            get
            {
                return this.LogDir + @"\K-Sketch-Interactions.txt";
            }
        }

        public String LogDir
        {
            get
            {
                String loc = GetKLogPath();
                // Each read ensures the log folder exists, so LogFileName and ExportLogFileName
                // can be opened for writing without a separate setup step.
                Directory.CreateDirectory(loc);
                return loc;
            }
        }

        #endregion

        //////////////////////////////////////////////////////////////////////////

        #region Operations

        public void Add(KLEntryType type, params object[] elements)
        {
            KOperation op = null;
            // For OperationApply the first element must be the KOperation and the rest are extra
            // data; for example Add(OperationApply, op, 3, "x") stores op with elements [3, "x"],
            // and Add(OperationApply, op) stores op with null elements.
            if (KLEntryType.OperationApply == type)
            {
                op = (KOperation)elements[0];
                if (elements.Length > 1)
                {
                    object[] newElements = new object[elements.Length - 1];
                    Array.Copy(elements, 1, newElements, 0, elements.Length - 1);
                    elements = newElements;
                }
                else
                    elements = null;
            }

            KLEntry e = new KLEntry(type, op, elements);
            log.AddEntry(e);

            // The entry always goes into the log, but it is mirrored into the session events only
            // while a model is loaded.
            if (_appState.Model != null)
                _appState.Model.AddSessionEvent(e);

            _dirty = true;
        }

        public void SaveSession()
        {
            // Runs only when session saving is enabled and a file name is set, and writes only for
            // names ending in ".ksk".
            if (_appState.SaveSessions && _appState.FileName != null)
            {
                if (_appState.FileName.EndsWith(@".ksk"))
                {
                    // Swaps the 4-character ".ksk" suffix for ".txt", so "drawing.ksk" becomes
                    // "drawing.txt".
                    string fname = _appState.FileName.Remove(_appState.FileName.Length - 4, 4) + ".txt";
                    try
                    {
                        StreamWriter str = File.CreateText(fname);
                        log.WriteCurrentSession(str);
                        str.Close();
                    }
                    catch (Exception ex)
                    {
                        string err = string.Format("Exception when attempting to save session file: {0}.   Exception: {1}\r\n", fname, ex);
                        Console.Write(err);
                    }
                }
            }
        }

        public void Save()
        {
            if (_dirty)
            {
                // The flag is cleared before capturing and writing, so a failed write is not
                // retried by a later Save unless new entries arrive.
                _dirty = false;

                // Captures the session using the time recorded at construction or at the previous
                // Save as its start.
                log.CaptureSession(KSketch.VersionText, _appState.Canvas.InkTabletProperties, _sessionStartTime);

                if (_appState.SaveLogs)
                {
                    //Save the file if the user wants log files.
                    SaveLog(log);
                    // Writes a plain-text copy beside the serialized one; each write handles its
                    // own errors, so a failure in one does not stop the other.
                    ExportLog(log);
                }

                // The session start is reset even when logs are not written to disk.
                _sessionStartTime = DateTime.Now;
            }
        }


        private void ExportLog(KLog l)
        {
            try
            {
                StreamWriter str = File.CreateText(ExportLogFileName);
                l.Write(str);
                str.Close();
            }
            catch (UnauthorizedAccessException)
            {
                string err = string.Format("UnauthorizedAccessException when attempting to export log file: {0}\r\n", ExportLogFileName);
                Console.Write(err);
            }
            catch (IOException)
            {
                string err = string.Format("IOException when attempting to export log file: {0}\r\n", ExportLogFileName);
                Console.Write(err);
            }
        }

        private void SaveLog(KLog l)
        {
            try
            {
                // File.Create overwrites any existing log file, so each save replaces the whole
                // serialized log.
                using (FileStream fs = File.Create(this.LogFileName))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(fs, l);
                }
            }
            catch (UnauthorizedAccessException)
            {
                string err = string.Format("UnauthorizedAccessException when attempting to write log file: {0}\r\n", this.LogFileName);
                Console.Write(err);
            }
            catch (IOException)
            {
                string err = string.Format("IOException when attempting to write log file: {0}\r\n", this.LogFileName);
                Console.Write(err);
            }
            catch (SerializationException)
            {
                string err = string.Format("SerializationException when attempting to write log file: {0}\r\n", this.LogFileName);
                Console.Write(err);
            }
        }

        private KLog LoadLog()
        {
            KLog l = null;
            try
            {
                using (FileStream fs = File.OpenRead(this.LogFileName))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    l = (KLog)bf.Deserialize(fs);
                }
            }
            catch (FileNotFoundException)
            { // We always expect this error at first to happen.
            }
            catch (UnauthorizedAccessException)
            {
                string err = string.Format("UnauthorizedAccessException when attempting to read log file: {0}\r\n", this.LogFileName);
                Console.Write(err);
            }
            catch (SerializationException)
            {
                // A log that cannot be deserialized is discarded and replaced by an empty one,
                // which the next Save then overwrites.
                string err = string.Format("Creating new log due to SerializationException when attempting to read log file: {0}\r\n", this.LogFileName);
                Console.Write(err);
                //Discard the bad log.
                l = null;
            }
            if (l == null)
                l = new KLog();
            return l;
        }

        #endregion
    }
}
