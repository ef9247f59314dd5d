using System;
using System.Collections;

using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// Union-find over object identity. When two sets join, the member that starts first in time
    /// (for KObjects) becomes the representative of the joined set.
    /// </summary>
    public class DisjointSets
    {
        private Hashtable parent = new Hashtable();
        private ArrayList members = new ArrayList();

        public DisjointSets()
        {
        }

        public void MakeSet(object o)
        {
            if (!parent.ContainsKey(o))
            {
                parent[o] = o;
                members.Add(o);
            }
        }

        public object Find(object o)
        {
            object p = parent[o];
            if (p == o)
                return o;
            object root = Find(p);
            parent[o] = root;
            return root;
        }

        public void Union(object a, object b)
        {
            object ra = Find(a);
            object rb = Find(b);
            if (ra == rb)
                return;
            if (rb is KObject && ra is KObject && ((KObject)rb).StartTime < ((KObject)ra).StartTime)
                parent[ra] = rb;
            else
                parent[rb] = ra;
        }

        /// <summary>
        /// One IList per set, its members in the order they were made; the sets are in the order
        /// of their first members.
        /// </summary>
        public ICollection Sets()
        {
            Hashtable byRoot = new Hashtable();
            ArrayList result = new ArrayList();
            foreach (object o in members)
            {
                object root = Find(o);
                ArrayList set = (ArrayList)byRoot[root];
                if (set == null)
                {
                    set = new ArrayList();
                    byRoot[root] = set;
                    result.Add(set);
                }
                set.Add(o);
            }
            return result;
        }
    }
}
