/*
 * Holds a set of object references, with each member stored as a key of a Hashtable whose values
 * are all null, so duplicates collapse according to the members' Equals and GetHashCode. Nulls are
 * skipped when adding. Some operations return a new set (Subtract, Intersection, Clone), while
 * Difference, Union and Intersect change this set in place. Enumeration, CopyTo and ToArray all go
 * through the hashtable's keys, so their order is unspecified.
 */
namespace ALDEREN.KSketch.Util
{
    using System;
    using System.Collections;
    using System.Text;
    using ALDEREN.KSketch.Model;

    /// <summary>
    /// Used to ensure no duplicate reference in a collection;
    /// </summary>
    public class KObjectSet : ICollection,ICloneable
    {
        /// <summary>
        /// Only the keys matter; every value stored is null.
        /// </summary>
        private Hashtable table;

        public string[] StringList
        {
            get
            {
                // Array sized to the member count; entries appear in enumeration order.
                string[] strings = new string[table.Count];
                int i = 0;
                foreach (Object o in this)
                {
                    strings[i] = o.ToString();
                    i++;
                }
                return strings;
            }
        }


        public KObjectSet()
        {
            table = new Hashtable();
        }

        public KObjectSet( ICollection coll )
        {
            table = new Hashtable();
            AddRange(coll);
        }



        public KObjectSet(Object obj)
        {
            table = new Hashtable();
            Add(obj);
        }


        public object AnyObject
        {
            get
            {
                // Returns whichever member the hashtable enumerates first, or null when the set is
                // empty.
                IEnumerator i = GetEnumerator();
                if (i.MoveNext())
                {
                    return i.Current;
                }
                return null;
            }

        }

        /// <summary>
        /// Return true if at least one object in coll is in myself
        /// </summary>
        /// <param name="coll">collection to check if I overlap with</param>
        /// <returns>true if at least one object in coll is in myself</returns>
        public bool Overlaps(ICollection coll)
        {
            // Stops at the first shared member; an empty collection gives false.
            IEnumerator i = coll.GetEnumerator();
            while( i.MoveNext() )
            {
                if ( Contains(i.Current) )
                    return true;
            }
            return false;
        }



        public void Add(Object obj)
        {
            // A null is silently ignored, since a Hashtable cannot hold a null key.
            if( obj != null )
                table[obj] = null;
        }

        [Obsolete("Use #AddRange instead")]
        public void Add( ICollection objects )
        {
            AddRange( objects );
        }

        public void AddRange( ICollection objects )
        {
            if (objects != null)
            {
                foreach (object o in objects)
                {
                    if (o != null)
                    {
                        // Assigning by key rather than calling Hashtable.Add means a duplicate
                        // overwrites instead of throwing.
                        table[o] = null;
                    }
                }
            }
        }

        public void Remove(Object obj)
        {
            // Removing a member that is not present does nothing.
            table.Remove(obj);
        }

        public void Clear()
        {
            table.Clear();
        }

        public bool Contains(Object obj)
        {
            return table.Contains(obj);
        }

        public bool ContainsAll(ICollection list)
        {
            foreach (Object o in list)
            {
                // An empty list gives true; a null in the list makes Hashtable.Contains throw
                // ArgumentNullException.
                if ( ! table.Contains(o))
                    return false;
            }
            return true;
        }

        public bool ContainsAny(ICollection list)
        {
            foreach (Object o in list)
            {
                if (Contains(o))
                    return true;
            }
            return false;
        }

        public bool SameAs(IList list)
        {
            //
            //  If list is null, then I am actually an empty set
            //
            if (list == null)
            {
                // A null list counts as the empty set, so it equals this set only when the set is
                // empty.
                if (table.Count == 0)
                    return true;
                return false;
            }

            //on quick initial check, if sizes aren't the same, cannot be equal
            if (table.Count != list.Count)
                return false;
            //now go through and make sure other set has all my objects
            for (int i = 0; i < list.Count; i++)
                if (!table.Contains(list[i]))
                    return false;

            //we've now manually verified that they are equal
            return true;

        }

        public bool SameAs(KObjectSet objSet)
        {

            //on quick initial check, if sizes aren't the same, cannot be equal
            if (table.Count != objSet.Count)
                return false;
            // Equal counts and every member of the other set found here means both sets hold the
            // same members.
            foreach (Object o in objSet)
                if (!table.Contains(o))
                    return false;

            //we've now manually verified that they are equal
            return true;

        }

        public KObjectSet Subtract( KObjectSet objSet )
        {
            // Builds a new set and leaves both inputs unchanged; {a, b, c} minus {b} gives {a, c}.
            KObjectSet result = new KObjectSet();
            foreach (Object o in this)
                if ( ! objSet.Contains(o))
                    result.Add(o);
            return result;

        }

        public System.Array ToArray(Type type)
        {
            // The array has exactly Count elements; CopyTo throws if a member cannot be stored as
            // the given element type.
            System.Array arr = Array.CreateInstance(type, table.Keys.Count);
            table.Keys.CopyTo(arr, 0);
            return arr;
        }

        public static KObjectSet Intersection( KObjectSet x, ICollection y )
        {
            KObjectSet result = new KObjectSet();
            // Iterates y and keeps its items that x contains; duplicates in y collapse, and nulls
            // are skipped by Add.
            foreach (Object o in y)
                if (x.Contains(o))
                    result.Add(o);
            return result;
        }

        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        public int Count
        {
            get
            {
                return table.Count;
            }
        }

        public void CopyTo(Array array, int index)
        {
            table.Keys.CopyTo(array, index);
        }

        public Object SyncRoot
        {
            get
            {
                return null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return table.Keys.GetEnumerator();
        }

        #region ICloneable Members

        public object Clone()
        {
            // Copies membership only; the members are the same objects as in this set.
            return new KObjectSet(this);
        }

        public void Difference(KObjectSet rhs)
        {
            // Changes this set in place by removing every member of rhs; rhs is left as it was.
            foreach (object o in rhs)
            {
                this.Remove(o);
            }
        }

        public void Union(KObjectSet rhs)
        {
            // Changes this set in place by adding every member of rhs.
            AddRange(rhs);
        }

        public void Intersect(KObjectSet rhs)
        {
            // Removals are collected first because removing keys while enumerating the hashtable's
            // keys would break the enumerator.
            ArrayList toRemove = new ArrayList(this.Count);
            foreach (object o in this)
            {
                if (!rhs.Contains(o))
                {
                    toRemove.Add(o);
                }
            }
            foreach( Object o in toRemove)
            {
                this.Remove(o);
            }
        }

        public override string ToString()
        {
            // Produces "KObjectSet:" followed by each member's string on its own indented line,
            // then a final newline.
            StringBuilder sb = new StringBuilder("KObjectSet:");
            foreach (String s in this.StringList)
            {
                sb.Append("\n     ");
                sb.Append(s);
            }
            sb.Append("\n");
            return sb.ToString();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is KObjectSet))
                return false;
            KObjectSet rhs = (KObjectSet)obj;
            // Hashtable does not override Equals, so this is true only when both sets use the same
            // table instance, not when two sets merely hold the same members.
            return table.Equals(rhs.table);
        }

        public override int GetHashCode()
        {
            // Uses the table's identity hash, which matches the identity-based Equals above.
            return table.GetHashCode();
        }

        #endregion
    }
}
