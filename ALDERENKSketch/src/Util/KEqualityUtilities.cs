/*
 * Decides which of several models move a chosen set of graphics the same way, within a tolerance.
 * FilterDuplicateModels gives each model a context, samples each graphic's transform matrix at
 * more times on each pass, snaps the matrix elements to a grid, and splits models into groups
 * whose snapped samples match exactly. A group that shrinks to one model is kept as distinct. Any
 * group still together after the last depth keeps only its earliest model. ModelEquals and
 * FilterDuplicateAppStates build the inputs for this filter and translate its result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UMD.HCIL.Piccolo.Util;
using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    public class KEqualityUtilities
    {
        public KEqualityUtilities() { }

        /// <summary>
        /// Two models count as equal when filtering them together leaves one survivor. Only graphic
        /// IDs present in both models are compared, over the intersection of their intervals.
        /// </summary>
        public static bool ModelEquals(KModel a, KModel b, float epsilon, int minMovementTime)
        {
            KObjectSet shared = new KObjectSet();
            KObjectSet bShared = new KObjectSet();

            foreach (KGraphic kobj in a.GraphicalObjects)
                shared.Add(kobj.ID);
            foreach (KGraphic kobj in b.GraphicalObjects)
                bShared.Add(kobj.ID);

            shared.Intersect(bShared);

            return 1 == FilterDuplicateModels(new KModel[] { a, b }, (int[])shared.ToArray(typeof(int)), a.GetInterval().Intersect(b.GetInterval()), epsilon, minMovementTime).Count;
        }

        public static IList FilterDuplicateAppStates(ICollection appStates, IList graphicIds, KInterval interval, float epsilon, int minMovementTime)
        {
            Hashtable modelMap = new Hashtable();

            // Keyed by model, so app states that share one model keep only the last one. The
            // returned states follow the order of the filtered models.
            foreach (KAppState appState in appStates)
                modelMap[appState.Model] = appState;

            IList filteredModels = FilterDuplicateModels(modelMap.Keys, graphicIds, interval, epsilon, minMovementTime);

            ArrayList result = new ArrayList(filteredModels.Count);
            foreach (KModel model in filteredModels)
            {
                KAppState value = (KAppState)modelMap[model];
                if (value != null)
                    result.Add(value);
            }

            return result;
        }

        public static IList FilterDuplicateModels(ICollection models, IList graphicIds, KInterval interval, float epsilon, int minMovementTime)
        {
            // The integer division happens first. For example, minMovementTime 67 gives 1000/67 =
            // 14, and log2 of 14 is about 3.81, so there are 4 depths. Zero throws
            // DivideByZeroException. Values from 501 to 1000 give 0 depths, so all models reach
            // the final loop as one group.
            int maxDepth = (int)Math.Ceiling(Math.Log(1000 / minMovementTime, 2));

            // initialize context data for each model
            int modelCounter = 0;
            Hashtable contextsById = new Hashtable();
            foreach (KModel model in models)
            {
                // Ids run 0, 1, 2 and so on in the order the models are enumerated. The final sort
                // by id restores that order, and picking the smallest id keeps the earliest model.
                int id = modelCounter++;

                Hashtable gobjects = new Hashtable();
                // A graphic missing from a model is left out of that model's map.
                foreach (int gid in graphicIds)
                {
                    KGraphic gobj = (KGraphic)model.IDToKObject(gid);
                    if (gobj != null)
                        gobjects[gid] = gobj;
                }

                FilterContext context = new FilterContext(id, model, gobjects);
                contextsById[id] = context;
            }

            ArrayList result = new ArrayList(models.Count);

            // create a table to hold stack frames
            ArrayList topLine = new ArrayList();
            ArrayList bottomLine = new ArrayList();

            ArrayList topLines = new ArrayList();
            ArrayList middleLines = new ArrayList();

            // topLine holds groups of model ids not yet told apart. It starts as one group of all
            // models.
            topLine.Add(new ArrayList(contextsById.Keys));

            for (int depth = 0; depth < maxDepth && 0 < topLine.Count; depth++)
            {
                foreach (IList depthSet in topLine)
                {
                    // A group of one differs from every other model, so it is output at once.
                    if (depthSet.Count <= 1)
                    {
                        IEnumerator enumerator = depthSet.GetEnumerator();
                        enumerator.MoveNext();
                        result.Add((int)enumerator.Current);
                    }
                    else
                    {
                        bottomLine.Clear();
                        topLines.Clear();

                        bottomLine.Add(depthSet);

                        // Each graphic refines the groups left by the previous graphic. bottomLine
                        // holds the current groups, topLines collects their splits, and then the
                        // two lists swap.
                        foreach (int graphicId in graphicIds)
                        {
                            foreach (IList line in bottomLine)
                            {
                                // A singleton made by an earlier graphic is output here instead of
                                // being resampled.
                                if (line.Count <= 1)
                                {
                                    IEnumerator enumerator = line.GetEnumerator();
                                    enumerator.MoveNext();
                                    result.Add((int)enumerator.Current);
                                }
                                else
                                {
                                    FilterContext[] filterContexts = new FilterContext[line.Count];

                                    for (int contextIndex = 0; contextIndex < line.Count; contextIndex++)
                                    {
                                        filterContexts[contextIndex] = (FilterContext)contextsById[line[contextIndex]];
                                    }

                                    foreach (FilterContext context in filterContexts)
                                    {
                                        // Each model in the group is resampled for this graphic at
                                        // this depth, which replaces its earlier samples.
                                        __Sample(graphicId, context, interval, depth);
                                    }

                                    KMultiMap sublists = new KMultiMap();

                                    foreach (FilterContext context in filterContexts)
                                    {
                                        // Models whose snapped samples are exactly equal share a
                                        // key and land in the same subgroup. The grid spacing is
                                        // four times epsilon.
                                        sublists.Add(context.ComputeBox(4 * epsilon), context.ModelId);
                                    }

                                    foreach (KObjectSet subline in sublists.Values)
                                    {
                                        topLines.Add(new ArrayList(subline));
                                    }
                                }
                            }

                            bottomLine.Clear();

                            ArrayList temp = bottomLine;
                            bottomLine = topLines;
                            topLines = temp;
                        }

                        // Groups left after all graphics go on to the next depth. Singletons made
                        // by the last graphic also pass through and are output either at the next
                        // depth or by the final loop.
                        middleLines.AddRange(bottomLine);
                    }
                }


                topLine.Clear();

                ArrayList clearedLine = topLine;
                topLine = middleLines;
                middleLines = clearedLine;
            }

            // Groups that survive every depth are treated as duplicates and collapse to their
            // smallest model id.
            foreach (IList subline in topLine)
            {
                int best = (int)subline[0];

                for (int i = 1; i < subline.Count; i++)
                {
                    if ((int)subline[i] < best)
                        best = (int)subline[i];
                }

                result.Add(best);
            }

            result.Sort();

            ArrayList actualResult = new ArrayList(result.Count);
            foreach (int id in result)
            {
                FilterContext context = (FilterContext)contextsById[id];
                actualResult.Add(context.Model);
            }
            return actualResult;
        }

        #region Context Support
        /// <summary>
        /// Holds per-model state: the model's graphics looked up by id, and the matrices sampled
        /// for the graphic now being compared.
        /// </summary>
        private class FilterContext
        {
            public int ModelId;
            public KModel Model;

            public Hashtable IdToGraphicsMap;
            public ArrayList MatrixSamples;

            public FilterContext(int _modelId, KModel _model, Hashtable _idToGraphicsMap)
            {
                ModelId = _modelId;
                Model = _model;
                IdToGraphicsMap = _idToGraphicsMap;

                MatrixSamples = new ArrayList(32);
            }

            /// <summary>
            /// Snaps each element to the nearest multiple of boxSize. With boxSize 2, 3.1 becomes 4
            /// and 2.9 becomes 2, so values closer than boxSize can still split at a grid edge.
            /// Math.Round sends halves to even, so 1.0/2 = 0.5 snaps to 0.
            /// </summary>
            public object ComputeBox(float boxSize)
            {
                int addr = 0;
                // Sized for six elements per matrix, which is the length of a 2D affine matrix's
                // Elements.
                float[] boxValues = new float[MatrixSamples.Count * 6];
                foreach (PMatrix matrix in MatrixSamples)
                {
                    foreach (object element in matrix.MatrixReference.Elements)
                    {
                        float value = (float)element;
                        boxValues[addr++] = (float)(boxSize * Math.Round(value / boxSize));
                    }
                }

                return new Box(boxValues);
            }

            private class Box
            {
                private int hash;

                private float[] boxValues;

                public Box(float[] _boxValues)
                {
                    boxValues = _boxValues;
                    hash = 0;

                    foreach (object element in boxValues)
                    {
                        float value = (float)element;
                        // An order-sensitive hash over the snapped values, which agrees with the
                        // exact element-wise Equals below.
                        hash = 37 * hash + value.GetHashCode();
                    }
                }

                public override int GetHashCode()
                {
                    return hash;
                }

                public override bool Equals(object obj)
                {
                    if (!(obj is FilterContext.Box))
                        return false;
                    Box rhs = (Box)obj;
                    if (boxValues.Length != rhs.boxValues.Length)
                        return false;
                    for (int i = 0; i < boxValues.Length; i++)
                    {
                        if (boxValues[i] != rhs.boxValues[i])
                            return false;
                    }
                    return true;
                }
            }
        }
        #endregion

        /// <summary>
        ///  Simple lerp function
        /// </summary>
        public static double Lerp(double a, double b, double u)
        {
            return a + (b - a) * u;
        }

        /// <summary>
        /// Compares two PMatrices in a fuzzzy way
        /// </summary>
        public static bool Equals(PMatrix a, PMatrix b, float epsilon)
        {
            float[] ea = a.Elements;
            float[] eb = b.Elements;
            // Each element must be within epsilon, and the first one outside returns false.
            for (int i = 0; i < ea.Length; i++)
            {
                if (!Equals(ea[i], eb[i], epsilon))
                    return false;
            }

            return true;
        }

        // compares to floats in a fuzzy manner
        public static bool Equals(float a, float b, float epsilon)
        {
            // The comparison is strict, so an epsilon of zero never reports equal.
            return Math.Abs(a - b) < epsilon;
        }

        private static bool __IsSameSamples(FilterContext a, FilterContext b, float epsilon)
        {
            // Sample lists must have the same length; a mismatch throws instead of returning
            // false.
            if (a.MatrixSamples.Count != b.MatrixSamples.Count)
                throw new ArgumentException();

            for (int i = 0; i < a.MatrixSamples.Count; i++)
            {
                if (!Equals((PMatrix)a.MatrixSamples[i], (PMatrix)b.MatrixSamples[i], epsilon))
                    return false;
            }

            return true;
        }

        private static void __Sample(int graphicId, FilterContext context, KInterval interval, int depth)
        {
            KGraphic gobj = (KGraphic)context.IdToGraphicsMap[graphicId];

            // Depth d samples the midpoints of 2^d equal slices of the interval: depth 0 gives
            // u=0.5, depth 1 gives 0.25 and 0.75, and depth 2 gives 0.125, 0.375, 0.625 and 0.875.
            // So no fraction repeats across depths. Over 0 to 1000 at depth 1, the times are 250
            // and 750.
            int numSamples = 1 << depth;
            double offset = 1.0 / (1 << (depth + 1));
            double step = 1.0 / (1 << depth);

            context.MatrixSamples.Clear();

            // Only depth 0 adds the interval's endpoints, giving three samples at that depth.
            // Deeper passes compare only groups that already matched at the endpoints.
            if (0 == depth)
            {
                // make sure we have start and end
                context.MatrixSamples.Add(gobj.GetMatrix(interval.Start));
                context.MatrixSamples.Add(gobj.GetMatrix(interval.End));
            }

            for (int i = 0; i < numSamples; i++)
            {
                double u = offset + step * i;
                // The interpolated time is rounded to an integer before the matrix is looked up.
                PMatrix sample = gobj.GetMatrix((int)Math.Round(Lerp(interval.Start, interval.End, u)));
                context.MatrixSamples.Add(sample);
            }
        }
    }
}
