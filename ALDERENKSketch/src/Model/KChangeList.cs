/*
 * Keeps KChange objects in an ArrayList ordered by KObject.TIME_COMPARER and answers time queries
 * over them. The ArrayList is created only by the first Add, so an empty list has changes set to
 * null, and every member checks for that. Add inserts at the position that ClosestIndex finds by
 * binary search, which keeps the order. GetIndexByTime, GetOverlap, GetIntersection and
 * OverlapOrAfter all start from that same search. Add, Remove and Clear raise a modification
 * counter; serialization does not store it and writes only the ArrayList.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Drawing;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.View;

namespace ALDEREN.KSketch.Model {
    [Serializable()] 
    public class KChangeList : ISerializable, ICollection
    {
        /// <summary>
        /// Null until the first Add, and sorted by KObject.TIME_COMPARER from then on.
        /// </summary>
        private ArrayList changes;
        [NonSerialized]
        private int modCount = 0;

        /// <summary>
        /// One probe object is shared by every list, and GetIndexByTime and GetOverlap overwrite
        /// its times before each search.
        /// </summary>
        private static KChange TMP_KCHANGE = new KChange(-1, 0, 0, PointF.Empty, null, null);
        public KChangeList()
        {
            changes = null;
        }
        public KChangeList(ICollection values)
        {
            changes = null;
            AddRange(values);
        }
        private void InitializeList()
        {
            if (changes == null)
            {
                changes = new ArrayList(1);
            }
        }

        /// <summary>
        /// Returns the change at time, or null when time comes before the first change or the list
        /// is empty.
        /// </summary>
        public KChange GetByTime(int time)
        {
            int idx = GetIndexByTime(time);
            if (idx == -1) return null;
            return (KChange)changes[idx];
            
        }
        /// <summary>
        /// Finds the index of the last change placed at or before time. With starts 0, 10, 20 and
        /// the probe for 15 placed at index 2, the entry there starts at 20, not 15, so the result
        /// is 1. Time 20 at index 2 gives 2, and a time past the end gives Count - 1.
        /// </summary>
        public int GetIndexByTime(int time)
        {
            if (changes != null && changes.Count != 0)
            {
                TMP_KCHANGE.StartTime = time;
                TMP_KCHANGE.EndTime = time;
                int idx = ClosestIndex(TMP_KCHANGE);

                if (idx == changes.Count)
                {
                    //The position is past the last change
                    if (idx == 0) return -1;
                    else return idx - 1;
                }
                else
                {
                    //Check if this entry starts at precisely the slider pos
                    KChange first = (KChange)changes[idx];
                    if (first.StartTime == time)
                    {
                        return idx;
                    }
                    else if(idx > 0)
                    {
                        return idx - 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            else return -1;
        }

        /// <summary>
        /// Sets low and high to the first and last indices whose change overlaps interval. The scan
        /// starts one slot before the probe's position, so it sees a change that began earlier but
        /// reaches into interval. It stops at the first change that starts at or after
        /// interval.End, unless that change also starts at or before interval.Start. Both outputs
        /// stay -1 when nothing overlaps.
        /// </summary>
        public bool GetOverlap(KInterval interval, out int low, out int high)
        {
            low = -1;
            high = -1;

            if (changes != null && changes.Count != 0)
            {
                TMP_KCHANGE.StartTime = interval.Start;
                TMP_KCHANGE.EndTime = interval.Start;
                int idx = ClosestIndex(TMP_KCHANGE);
                idx = idx - 1;
                if (idx < 0) idx = 0;

                while(idx != this.changes.Count &&
                    (this[idx].StartTime <= interval.Start || this[idx].StartTime < interval.End))
                {                    
                    if (this[idx].Overlaps(interval))
                    {
                        if (low == -1)
                        {
                            low = idx; high = idx;
                        }
                        else
                        {
                            high = idx;
                        }
                    }
                    idx++;
                }

                if (low == -1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Sets low to the change at StartTime and high to the change at EndTime. High steps back
        /// one when its change begins exactly at EndTime, so the end is exclusive. With starts 0,
        /// 10, 20 and range 5 to 20, low is 0 and high goes from 2 to 1. If StartTime comes before
        /// the first change, low becomes 0.
        /// </summary>
        public bool GetIntersection(KTimeRange range, out int low, out int high)
        {
            low = GetIndexByTime(range.StartTime);
            
            high = GetIndexByTime(range.EndTime);
            if (high != -1 && this[high].StartTime == range.EndTime)
            {
                high--;
            }
            if (high != -1 && low == -1)
            {
                low = 0;
            }

            if (high == -1)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// ArrayList.BinarySearch returns the bitwise complement of the insertion point when no
        /// element compares equal, so ~index recovers that point: -3 becomes 2. A matching
        /// element's own index is returned unchanged, and a list that was never created gives 0.
        /// </summary>
        public int ClosestIndex(KChange value)
        {
            if (changes != null)
            {
                int index = changes.BinarySearch(value, KObject.TIME_COMPARER);
                if (index < 0) index = ~index;
                return index;
            }
            else return 0;
        }

        /// <summary>
        /// Collects each change, from one slot before the probe's position onward, that starts at
        /// or after change.StartTime or ends after it. This lets the change just before that start
        /// be included when it runs past it.
        /// </summary>
        public KObjectSet OverlapOrAfter(KChange change)
        {
            KObjectSet set = new KObjectSet();
            if (changes == null) return set;
            int idx = ClosestIndex(change);
            if (idx > 0) idx--;
            for (int i = idx; i < changes.Count; i++)
            {
                KChange ch = (KChange)changes[i];
                if (ch.StartTime >= change.StartTime || ch.EndTime > change.StartTime)
                {
                    set.Add(ch);
                }
            }
            return set;
        }
        /// <summary>
        /// Raised by Add, Remove and Clear, so two readings that differ show the list changed
        /// between them.
        /// </summary>
        public int ModCount
        {
            get
            {
                return modCount;
            }
        }
        public void IncrementModCount()
        {
            modCount++;
        }

        //De-Serialization Constructor
        protected KChangeList(SerializationInfo info, StreamingContext context)
        {
            this.changes = (ArrayList)info.GetValue("changes",
                typeof(ArrayList));
        }

        //Serialization function.
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("changes", changes);
        }
        
        public KChange this[int index]
        {
            get
            {
                if (changes != null)
                {
                    return (KChange)changes[index];
                }
                else throw new ArgumentOutOfRangeException("index", "KChangeList is empty");
            }
        }
        /// <summary>
        /// Removes whichever element IndexOf finds; it compares equal by time and need not be the
        /// same object. The counter rises even when nothing matched, but not while the list was
        /// never created.
        /// </summary>
        public void Remove(KChange value)
        {
            if (changes != null)
            {
                int index = IndexOf(value);
                if (index >= 0)
                {
                    changes.RemoveAt(index);
                }
                IncrementModCount();
            }
        }
        public bool Contains(KChange value)
        {
            if (changes != null)
            {
                int index = IndexOf(value);
                if (index < 0) return false;
                else return true;
            }
            return false;
        }
        /// <summary>
        /// IndexOf matches only on the time comparer, so this also requires the found element's ID
        /// to equal value.ID.
        /// </summary>
        public bool ContainsId(KChange value)
        {
            if (changes != null)
            {
                int index = IndexOf(value);
                if (index < 0) return false;
                else return ((KObject)changes[index]).ID == value.ID;
            }
            return false;
        }

        public void Clear()
        {
            if (changes != null)
            {
                changes.Clear();
                IncrementModCount();
            }
        }

        public int IndexOf(KChange value)
        {
            if (changes != null)
            {
                int index = changes.BinarySearch(value, KObject.TIME_COMPARER);
                if (index < 0) index = -1;
                return index;
            }
            else return -1;
        }
        /// <summary>
        /// Inserts without any overlap check and returns the position used. An element that
        /// compares equal to an existing one goes at the index the search found.
        /// </summary>
        public int Add(KChange value)
        {
            InitializeList();

            int idx = ClosestIndex(value);
            changes.Insert(idx, value);
            IncrementModCount();

            return idx;
        }
        private bool CheckAdd(KChange value, int idx)
        {
            bool result = (idx == changes.Count || ! this[idx].Overlaps(value)) &&
               (idx == 0 || ! this[idx-1].Overlaps(value));

            return result;
        }

        /// <summary>
        /// Stops with ArgumentException at the first element that is not a KChange; the elements
        /// added before it stay in the list.
        /// </summary>
        public void AddRange(ICollection values)
        {
            foreach (object o in values)
            {
                KChange c = o as KChange;
                if (c == null)
                {
                    throw new ArgumentException("KChangeList.AddRange only accepts KChanges");
                }
                this.Add(c);
            }
        }

        /// <summary>
        /// Compares every ordered pair by reference, so a change is never tested against itself. It
        /// takes quadratic time and keeps scanning after the first overlap.
        /// </summary>
        private bool CheckNoOverlaps()
        {
            if (changes == null) return true;

            bool result = true;
            foreach (KChange first in changes)
            {
                foreach (KChange second in changes)
                {
                    if (first != second && first.GetInterval().Overlaps(second.GetInterval()))
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
        public bool CheckInvariants()
        {
            bool ret = true;
            ret &= CheckNoOverlaps();
            return ret;
        }



        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Count
        {
            get
            {
                if (changes != null)
                {
                    return changes.Count;
                }
                return 0;
            }
        }

        public void CopyTo(Array array, int index)
        {
            if (changes != null)
            {
                changes.CopyTo(array, index);
            }
        }

        public object SyncRoot
        {
            get { return null; }
        }

        public IEnumerator GetEnumerator()
        {
            if (changes == null)
            {
                return new EmptyEnumerator();
            }
            else return changes.GetEnumerator();
        }
        /// <summary>
        /// Used before the ArrayList exists: MoveNext is always false and Current is null.
        /// </summary>
        private class EmptyEnumerator : IEnumerator
        {
            public void Reset()
            { }

            public Object Current
            {
                get { return null; }
            }

            public bool MoveNext()
            {
                return false;
            }
        }
    }
}
