using System.Windows;
using System.Windows.Threading;
using NLog;
using NLog.Layouts;
using UpdateTool.ViewModels;
using UpdateTool.Views;

namespace UpdateTool;

public partial class App : Application
{
    public static ChangesViewModel ChangesViewModel { get; private set; } = null!;
    public static StatusViewModel StatusViewModel { get; private set; } = null!;
    public static StatusView? StatusView { get; private set; }

    /// <summary>
    /// Lets the dispatcher work off everything queued above Background priority (bindings, layout, rendering),
    /// so the windows update while the calling code runs on the UI thread.
    /// </summary>
    public static void DoEvents()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // the log file name comes from the config file, so it is taken at each write
        LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteToFile(Layout.FromMethod(_ => Log.LogFile)));

        PreChecks.CmdLineArgs = e.Args;
        StatusViewModel = new StatusViewModel();
        StatusView = new StatusView { DataContext = StatusViewModel };
        ChangesViewModel = new ChangesViewModel();

        if (!ChangesViewModel.Checks() || PreChecks.HideForm)
        {
            Shutdown();
            return;
        }

        new ChangesView { DataContext = ChangesViewModel }.Show();
    }
}
