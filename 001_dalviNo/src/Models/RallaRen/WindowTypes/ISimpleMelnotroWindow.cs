/*
 * Read-only view of a window: its byte id, WindowType, fullscreen flag and muted flag.
 */
namespace dalviNo.Models.RallaRen.WindowTypes
{
    public interface ISimpleMelnotroWindow
    {
        byte Id { get; }
        WindowType WindowType { get; }
        bool IsFullscreen { get; }
        bool IsMuted { get; }
    }
}
