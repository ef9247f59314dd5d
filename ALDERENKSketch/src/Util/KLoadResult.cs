using System;

using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.Util
{
    /// <summary>
    /// What loading an animation gives: the model (null when loading failed) and, for an
    /// animation loaded from the web, its pass key.
    /// </summary>
    public class KLoadResult
    {
        private KModel model;
        private string passKey;

        public KLoadResult(KModel model, string passKey)
        {
            this.model = model;
            this.passKey = passKey;
        }

        public KModel Model
        {
            get { return model; }
        }

        public string PassKey
        {
            get { return passKey; }
        }
    }
}
