/*
 * Pairs a KOperation with a KFixModel in one read-only record; both references are set in the
 * constructor and exposed unchanged through the two properties.
 */
using ALDEREN.KSketch.Operations;

namespace ALDEREN.KSketch.Util
{
    public class UndoRedoFrame
    {
        private KOperation operation;
        private KFixModel fixModel;

        /// <summary>
        /// Either argument is stored as passed, null included, since no check is made here.
        /// </summary>
        public UndoRedoFrame(KOperation _operation, KFixModel _fixModel)
        {
            this.operation = _operation;
            this.fixModel = _fixModel;
        }

        public KOperation Operation
        {
            get
            {
                return this.operation;
            }
        }

        public KFixModel FixModel
        {
            get
            {
                return this.fixModel;
            }
        }
    }
}
