/*
 * Contract for operations that take the app state in Apply and Undo and return a bool, report
 * CanApply and CanUndo, carry a settable Id, and implement ISerializable.
 */
using System.Runtime.Serialization;

using ALDEREN.KSketch.Util;

namespace ALDEREN.KSketch.Operations
{
    public interface KOperation : ISerializable
    {
        bool Apply(KAppState appState);
        bool Undo(KAppState appState);

        bool CanApply
        {
            get;
        }

        bool CanUndo
        {
            get;
        }

        int Id
        {
            get;
            set;
        }
    }
}
