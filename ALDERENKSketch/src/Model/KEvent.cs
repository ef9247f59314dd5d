/*
 * A timed event holding a KObjectSet, which is either copied from the given collection or empty,
 * and VisibleAfter, which starts true. ObjectsArray returns the set as a KObject array.
 */
using System.Collections;

using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Model
{
	public class KEvent
	{
		public int Time;
		public KObjectSet Objects;
		public bool VisibleAfter;

		public KEvent(int _time) : this(_time, null) { }

		public KEvent(int _time, ICollection _objects)
		{
			Time = _time;
			Objects = (_objects == null) ? new KObjectSet() : new KObjectSet(_objects);
			VisibleAfter = true;
		}

		public KObject[] ObjectsArray
		{
			get { return ((KObject[])Objects.ToArray(typeof(KObject))); }
		}
	}
}
