/*
 * Audio playback byte codes; SetProgressValue aliases Seek (6), so LoopOff follows at 7.
 */
namespace dalviNo.Models.RallaRen;
public enum AudioControlAction : byte
{
    Play,
    Pause,
    Stop,
    Forward,
    Rewind,
    FullPath,
    Seek,
    SetProgressValue = Seek,
    LoopOff,
    LoopOn,
    LoopToggle
}
