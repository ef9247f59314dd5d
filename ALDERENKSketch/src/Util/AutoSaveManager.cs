using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// Writes a backup of the model in .ksk form TimeoutSeconds after a modification. The timer
    /// is a WinForms timer, so the backup is written on the UI thread between edits.
    /// A TimeoutSeconds of 0 turns autosave off.
    /// </summary>
    public class AutoSaveManager
    {
        private KAppState appState;
        private Timer timer;
        private int timeoutSeconds;

        public AutoSaveManager(KAppState appState)
        {
            this.appState = appState;
            timer = new Timer();
            timer.Tick += new EventHandler(timer_Tick);
        }

        public int TimeoutSeconds
        {
            get { return timeoutSeconds; }
            set
            {
                timeoutSeconds = value;
                if (timeoutSeconds <= 0)
                    timer.Stop();
                else
                    timer.Interval = timeoutSeconds * 1000;
            }
        }

        public string BackupFileName
        {
            get { return Path.Combine(KLogger.GetKUsrPath(), "autosave.ksk"); }
        }

        /// <summary>
        /// Arms the timer unless it is already waiting; further modifications before it fires
        /// go into the same backup.
        /// </summary>
        public void NotifyModelModified()
        {
            if (timeoutSeconds > 0 && !timer.Enabled)
                timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            if (!appState.ModelModified || appState.Model == null)
                return;
            try
            {
                Directory.CreateDirectory(KLogger.GetKUsrPath());
                using (FileStream fs = File.Create(BackupFileName))
                {
                    new BinaryFormatter().Serialize(fs, appState.Model);
                }
            }
            catch (IOException ex)
            {
                Console.Write("IOException when attempting to write autosave file: {0}\r\n", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.Write("UnauthorizedAccessException when attempting to write autosave file: {0}\r\n", ex.Message);
            }
            catch (SerializationException ex)
            {
                Console.Write("SerializationException when attempting to write autosave file: {0}\r\n", ex.Message);
            }
        }
    }
}
