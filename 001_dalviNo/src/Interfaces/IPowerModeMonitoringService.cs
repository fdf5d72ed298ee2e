/*
 * Declares a subject tracking whether the system is suspended; Start takes a window handle.
 */
namespace dalviNo.Interfaces;
public interface IPowerModeMonitoringService : ISubject
{
    bool IsSuspended { get; set; }

    void Start(IntPtr hwnd);
    void Stop();
}
