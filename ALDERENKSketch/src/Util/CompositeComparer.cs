using System;
using System.Collections;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// Compares with each comparer in turn and returns the first result that is not 0.
    /// </summary>
    public class CompositeComparer : IComparer
    {
        private IComparer[] comparers;

        public CompositeComparer(params IComparer[] comparers)
        {
            this.comparers = comparers;
        }

        public int Compare(object a, object b)
        {
            foreach (IComparer c in comparers)
            {
                int result = c.Compare(a, b);
                if (result != 0)
                    return result;
            }
            return 0;
        }
    }
}
