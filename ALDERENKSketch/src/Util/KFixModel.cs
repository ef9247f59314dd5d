/*
 * Keeps a record of planned changes: a set of objects that grows between OpenRecord and
 * CloseRecord, plus an operation id and a FixMode taken when the outermost record opens. Nested
 * OpenRecord calls only deepen a counter, so changes pushed at any depth gather in one record.
 * When the counter is back at zero, the next open starts a fresh record. The set is copied on
 * every get and set, which is why PushRecordChanges builds a merged copy and assigns it back.
 */
using System;
using System.Collections;

using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util {

    public class KFixModel : ICloneable {
        private KObjectSet lastPlannedChanges = new KObjectSet();
        private int preLastPlannedChangeOperationId = -1;
        private FixMode mode = FixMode.PlanChange;
        /// <summary>
        /// Nesting depth of open records. The copy constructor does not carry it over, so a clone
        /// starts at zero.
        /// </summary>
        private int recordStack = 0;

        public KFixModel () {
        }
        public KFixModel (KFixModel source) {
            this.lastPlannedChanges = new KObjectSet (source.LastPlannedChanges);
            this.preLastPlannedChangeOperationId = source.PreLastPlannedChangeOperationId;
            this.mode = source.Mode;
        }

        public KObjectSet LastPlannedChanges {
            // A copy is returned, so adding to the result leaves the stored set unchanged.
            get { return new KObjectSet (lastPlannedChanges); }
            set { if (value == null) this.lastPlannedChanges = new KObjectSet ();
                else this.lastPlannedChanges = new KObjectSet (value); }
        }
        public int PreLastPlannedChangeOperationId {
            get { return preLastPlannedChangeOperationId; }
            set { this.preLastPlannedChangeOperationId = value; }
        }
        public FixMode Mode {
            get { return mode; }
            set { this.mode = value; }
        }

        private void ResetRecord (int _opId, FixMode _mode) {
            LastPlannedChanges = new KObjectSet (); // remove all
            PreLastPlannedChangeOperationId = _opId;
            Mode = _mode;
        }
        public void OpenRecord (int _opId, FixMode _mode) {
            this.recordStack++;
            // Only the outermost open clears the set and takes the id and mode. After
            // OpenRecord(5, a) then OpenRecord(7, b), the id stays 5 and the mode stays a.
            if (this.recordStack == 1) {
                ResetRecord (_opId, _mode);
            }
        }
        public void CloseRecord () {
            this.recordStack--;
        }
        public void PushRecordChanges (ICollection changes) {
            // Merge into a copy and assign it back, because the getter hands out a copy.
            KObjectSet set = new KObjectSet (LastPlannedChanges);
            set.AddRange (changes);
            this.LastPlannedChanges = set;
        }
        public object Clone () {
            return new KFixModel (this);
        }
    }
}
