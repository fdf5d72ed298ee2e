/*
 * Declares a subject holding the main window's current width and height for attached observers.
 */
namespace dalviNo.Interfaces;
public interface IMainWindowSizeMonitoringService : ISubject
{
    double CurrentWidth { get; set; }
    double CurrentHeight { get; set; }
}
