using System;
using System.Collections;
using System.IO;

using UMD.HCIL.PiccoloX.Util;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// The interaction log: every entry in order, split into sessions. Entries added since the
    /// last CaptureSession form the current session.
    /// </summary>
    [Serializable]
    public class KLog
    {
        [Serializable]
        private class Session
        {
            public string Version;
            public PTabletProperties TabletProperties;
            public DateTime Start;
            public DateTime End;
            public int FirstEntry;
            public int EntryCount;
        }

        private ArrayList entries = new ArrayList();
        private ArrayList sessions = new ArrayList();
        private int sessionFirstEntry = 0;

        public KLog()
        {
        }

        public void AddEntry(KLEntry e)
        {
            entries.Add(e);
        }

        /// <summary>
        /// The number of entries added since the last captured session.
        /// </summary>
        public int SessionEntryCount
        {
            get { return entries.Count - sessionFirstEntry; }
        }

        /// <summary>
        /// Closes the current session: its entries are recorded with the program version, the
        /// tablet properties and the session's start, and a new session begins.
        /// </summary>
        public void CaptureSession(string version, PTabletProperties tabletProps, DateTime sessionStart)
        {
            Session s = new Session();
            s.Version = version;
            s.TabletProperties = tabletProps;
            s.Start = sessionStart;
            s.End = DateTime.Now;
            s.FirstEntry = sessionFirstEntry;
            s.EntryCount = SessionEntryCount;
            sessions.Add(s);
            sessionFirstEntry = entries.Count;
        }

        /// <summary>
        /// Writes every captured session, then the current one, one entry a line.
        /// </summary>
        public void Write(TextWriter w)
        {
            for (int i = 0; i < sessions.Count; i++)
            {
                Session s = (Session)sessions[i];
                w.WriteLine("Session {0}: version {1}, {2} to {3}, {4} entries", i + 1, s.Version, s.Start, s.End, s.EntryCount);
                WriteEntries(w, s.FirstEntry, s.EntryCount);
            }
            WriteCurrentSession(w);
        }

        public void WriteCurrentSession(TextWriter w)
        {
            if (SessionEntryCount > 0)
            {
                w.WriteLine("Current session: {0} entries", SessionEntryCount);
                WriteEntries(w, sessionFirstEntry, SessionEntryCount);
            }
        }

        private void WriteEntries(TextWriter w, int first, int count)
        {
            for (int i = first; i < first + count; i++)
                w.WriteLine(entries[i]);
        }
    }
}
