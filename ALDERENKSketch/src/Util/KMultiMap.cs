/*
 * Maps each key to a set of values, holding one KObjectSet per key in a Hashtable so that each
 * key–value pair appears at most once. Add and AddRange create a key's set on first use, and
 * Remove(key, value) drops the key once its set is empty, so Count counts keys while PairCount
 * counts pairs. The indexer hands out copies, whereas enumeration, Values and CopyTo expose the
 * stored sets themselves. The static Reverse helpers build the inverse mapping from a Hashtable or
 * another multimap.
 */
namespace ALDEREN.KSketch.Util
{
    using System;
    using System.Collections;

    /// <summary>
    /// This class represents a many to many mapping using hashtables
    /// This class is similar to a multidictionary but allows adding from one set of objects (keys) to many 
    /// target objects.  KObjectSets are used instead of ArrayLists to ensure that
    /// there is no duplicate entry in key to value relationships
    /// <example> 
    ///   KMultiMap dependents  "If A changes, then what other objects do I need to check for changes ( A ---->( B, C, D.. etc ))
    ///   )
    /// </example>
    /// Key objects must not allow themselves to be changed by the client.
    /// </summary>
    public class KMultiMap : ICollection
    {
        /// <summary>
        /// Key to KObjectSet of values; every stored value is a KObjectSet, which the casts
        /// throughout rely on.
        /// </summary>
        private Hashtable table;

        /// <summary>
        /// Takes a hashtable map and reverses it (assuming that each value is unique)
        /// </summary>
        /// <returns></returns>
        public static KMultiMap Reverse(Hashtable map, KMultiMap rmap)
        {
            // Results are added to a caller-supplied map when one is passed, so several tables can
            // be reversed into the same multimap.
            if (rmap == null) rmap = new KMultiMap();

            IDictionaryEnumerator i = map.GetEnumerator();
            while (i.MoveNext())
            {
                // Each key/value pair becomes value → key; if values repeat, their keys gather in
                // one set, so {a:1, b:1} yields 1 → {a, b}.
                rmap.Add(i.Value, i.Key);
            }
            return rmap;
        }

        /// <summary>
        /// this returns a new reverse set of the mm; used for contructing dependency multimaps
        /// </summary>

        public static KMultiMap Reverse(KMultiMap mmOld)
        {
            KMultiMap rmm = new KMultiMap();
            IDictionaryEnumerator enumerator = mmOld.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // The enumerator yields the stored sets directly, so the cast is to KObjectSet
                // rather than to a copy.
                KObjectSet objSet = (KObjectSet)enumerator.Value;
                foreach (Object o in objSet)
                {
                    // Every pair A → {B, C} is flipped into B → {A} and C → {A}.
                    rmm.Add(o, enumerator.Key);
                }

            }
            return rmm;
        }



        public String[] StringList
        {
            get
            {
                ArrayList l = new ArrayList();
                foreach (Object o in table.Keys)
                {
                    // Each key line is followed by one line per value in its set, in hashtable
                    // order.
                    l.Add(String.Format("KEY: {0}", o.ToString()));
                    KObjectSet set = (KObjectSet)table[o];
                    foreach (Object o2 in set)
                    {
                        l.Add(String.Format("VALUE: {0}", o2.ToString()));
                    }
                }
                return (string[])l.ToArray(typeof(string));
            }
        }



        //////////////////////////////////////////////////////////////////////
        //                    Constructors
        //////////////////////////////////////////////////////////////////////
        public KMultiMap()
        {
            table = new Hashtable();
        }

        public KMultiMap(KMultiMap toCopy): this()
        {
            IDictionaryEnumerator enumerator = toCopy.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // AddRange puts the values into new sets, so the copy shares no value sets with
                // the original.
                AddRange(enumerator.Key, (KObjectSet)enumerator.Value);
            }
        }


        //////////////////////////////////////////////////////////////////////
        //                    Indexers
        //////////////////////////////////////////////////////////////////////

        public int CountValues(Object key)
        {
            // A missing key yields 0 instead of throwing.
            KObjectSet o = (KObjectSet) table[key];
            if (o != null)
                return o.Count;
            else
                return 0;
        }

        //////////////////////////////////////////////////////////////////////
        //                    Methods
        //////////////////////////////////////////////////////////////////////

        public bool IsReadOnly
        {
            get
            {
                return table.IsReadOnly;
            }
        }

        public IDictionaryEnumerator GetEnumerator()
        {
            return table.GetEnumerator();
        }

        public KObjectSet this[Object key]
        {

            get
            {
                KObjectSet objs = (KObjectSet)table[key];
                if ( objs != null )
                    return new KObjectSet(objs);
                return new KObjectSet();
            }
        }

        public void Remove(Object key, Object value)
        {
            KObjectSet objs = (KObjectSet)table[key];
            if (objs != null)
            {
                objs.Remove(value);
                // Drops the key once its last value is gone, keeping Count equal to the number of
                // keys with values.
                if (objs.Count == 0)
                    table.Remove(key);
            }
        }

        public void Remove(Object key)
        {
            // Removes the key along with all of its values.
            table.Remove(key);
        }

        public bool Contains(Object key)
        {
            return table.Contains(key);
        }

        public bool ContainsKey(Object key)
        {
            return table.ContainsKey(key);
        }

        public bool ContainsValue(Object value)
        {
            // Scans every key's set, so the cost grows with the number of keys.
            foreach (KObjectSet set in table.Values)
            {
                if (set.Contains(value))
                    return true;
            }
            return false;
        }

        public void Clear()
        {
            table.Clear();
        }

        public ICollection Values
        {
            get
            {
                // These are the live value sets, not copies.
                return table.Values;
            }
        }


        public void Add(object key, object value)
        {
            KObjectSet objs = (KObjectSet)table[key];
            if (objs == null)
            {
                // Creates the key's set on first use; KObjectSet ignores null, so Add(key, null)
                // leaves the key mapped to an empty set.
                table[key] = objs = new KObjectSet();
            }
            objs.Add(value);
        }


        public void AddRange(object key, ICollection values)
        {
            // An empty collection returns early, so no key is created without values.
            if (values.Count == 0)
                return;

            KObjectSet objs = (KObjectSet)table[key];
            if (objs == null)
            {
                table[key] = objs = new KObjectSet();
            }
            // Values already present for the key are not duplicated.
            objs.AddRange(values);
        }

       

        public ICollection Keys
        {
            get
            {
                return table.Keys;
            }

        }


        public bool IsFixedSize
        {
            get
            {
                return table.IsFixedSize;
            }
        }

        public int PairCount
        {
            get
            {
                int result = 0;
                // Sums the sizes of all sets; for A → {B, C} and D → {B}, Count is 2 and PairCount
                // is 3.
                foreach (KObjectSet objs in table.Values)
                {
                    result += objs.Count;
                }
                return result;
            }
        }

        public KObjectSet GetFlattenedValues()
        {
            // Merges all value sets into one new set, so B above appears once and the result is
            // {B, C}.
            KObjectSet result = new KObjectSet();
            foreach (KObjectSet objs in table.Values)
            {
                result.AddRange(objs);
            }
            return result;
        }


        public bool IsSynchronized
        {
            get
            {
                return table.IsSynchronized;
            }
        }

        public int Count
        {
            get
            {
                // Number of keys, not of key–value pairs.
                return table.Count;
            }
        }

        public void CopyTo(Array array, int index)
        {
            // Copies DictionaryEntry items whose values are the stored sets themselves.
            table.CopyTo(array, index);
        }

        public Object SyncRoot
        {
            get
            {
                return table.SyncRoot;
            }
        }

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)table).GetEnumerator();
        }

        #endregion
    }
}
