/*
 * Record and playback states: stopped, ready, preview, four recording variants, playing, possible
 * and extruded preview.
 */
namespace ALDEREN.KSketch.Util
{
    public enum KRecordMode
    {
        Stopped, RecordReady,
        PreviewPlay,
        RecordingAutoStop, RecordingNoStop, RecordingDragStop, RecordingDragPlay,
        Playing,
        RecordPossible,
        PreviewExtruded
    }
}
