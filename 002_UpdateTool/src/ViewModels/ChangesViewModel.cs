/*
 * Drives the update flow of an installed application from a WPF view model: it reads command-line
 * switches and a settings file, checks whether a newer version exists, and lists the changes for
 * the user to confirm. On confirmation it may relaunch itself elevated; otherwise it downloads the
 * installer files, closes the running application, uninstalls the old version (NSIS or MSI, found
 * in the registry), installs the new files and can restart the application. Every step runs on the
 * UI thread and polls with sleeps and App.DoEvents, so each step blocks until the one before it
 * has finished. Downloads run on background tasks that report through callbacks, which set flags
 * the polling loop reads. Failures show a message box and end the process through Shutdown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using NLog;
using Prism.Commands;
using Prism.Mvvm;
using UpdateTool.Views;
using Application = System.Windows.Application;
using FlowDocument = System.Windows.Documents.FlowDocument;
using ListItem = System.Windows.Documents.ListItem;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Timer = System.Timers.Timer;

namespace UpdateTool.ViewModels;

public class ChangesViewModel : BindableBase
{
    /// <summary>
    /// One NLog logger shared by all instances; every entry is prefixed with
    /// "ChangesViewModel.&lt;method&gt;".
    /// </summary>
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Full temp paths of the files that downloaded successfully, in download order. InstallUpdate
    /// runs them in this order and DeleteTemporaryFiles removes them.
    /// </summary>
    private readonly List<string> m_DownloadedFiles = [];
    /// <summary>
    /// One token source for the whole lifetime of the view model. It is never recreated, so once
    /// cancelled every later download gets an already-cancelled token.
    /// </summary>
    private readonly CancellationTokenSource m_cts = new CancellationTokenSource();
    /// <summary>
    /// Set by GetInstallationInfosFromRegistry when an "Uninst.exe" uninstall string is found, and
    /// read later by UninstallOldVersions. It is static, so the registry scan must run before the
    /// uninstall step.
    /// </summary>
    private static string m_NsisUninstallString = string.Empty;

    private DownloadProgressView? m_ProgView;

    /// <summary>
    /// Sum of the remote lengths of all files to download, in bytes. It is the progress bar maximum
    /// and the total shown in the "x MB / y MB" label.
    /// </summary>
    private int m_ProgBarMaximum;
    /// <summary>
    /// Polled by DownloadFiles. It is set by OnFileDownloadCompleted on cancellation or on a
    /// download error.
    /// </summary>
    private bool m_DownloadCancelled;
    /// <summary>
    /// Set when one file finishes without error. DownloadFiles clears it after each file so the
    /// next file waits again.
    /// </summary>
    private bool m_FilesCompleted;
    private Visibility m_ChangesViewVisibility;
    private Version? m_AppVersion;
    private Version? m_UpdateVersion;
    /// <summary>
    /// Last cumulative byte count reported by the downloader. OnDownloadProgressChanged uses it to
    /// turn cumulative counts into increments.
    /// </summary>
    private long m_LastDownloadedBytes;

    private string m_ImportantNote = string.Empty;
    private string m_ChangesView_Title = string.Empty;
    private List<object> m_ListChanges = [];
    private string m_ChangesText = string.Empty;
    private string m_AppVersionText = string.Empty;
    private string m_UpdateVersionText = string.Empty;
    private string m_UpdateSize = string.Empty;

    public ChangesViewModel()
    {
    }

    /// <summary>
    /// Keeps the Closing handler attached only to the current progress window: the old window is
    /// unsubscribed before the new one is subscribed, so a replaced window cannot cancel downloads.
    /// </summary>
    private DownloadProgressView? ProgView
    {
        get => m_ProgView;
        set
        {
            if (m_ProgView != null) m_ProgView.Closing -= ProgView_Closing;
            m_ProgView = value;
            if (m_ProgView != null) m_ProgView.Closing += ProgView_Closing;
        }
    }

    public String ImportantNote
    {
        get => m_ImportantNote;
        set => SetProperty(ref m_ImportantNote, value);
    }

    public String ChangesView_Title
    {
        get => m_ChangesView_Title;
        set => SetProperty(ref m_ChangesView_Title, value);
    }

    public List<object> ListChanges
    {
        get => m_ListChanges;
        set => SetProperty(ref m_ListChanges, value);
    }

    public Visibility ChangesViewVisibility
    {
        get => m_ChangesViewVisibility;
        set => SetProperty(ref m_ChangesViewVisibility, value);
    }

    /// <summary>
    /// Setting this also updates AppVersionText, which raises the change notification. The Version
    /// property itself raises none, so bindings should use the text property.
    /// </summary>
    public Version AppVersion
    {
        get => m_AppVersion;
        set
        {
            m_AppVersion = value;
            AppVersionText = m_AppVersion != null ? m_AppVersion.ToString() : string.Empty;
        }
    }

    /// <summary>
    /// Works like AppVersion: the bound UpdateVersionText is updated, and null becomes an empty
    /// string.
    /// </summary>
    public Version UpdateVersion
    {
        get => m_UpdateVersion;
        set
        {
            m_UpdateVersion = value;
            UpdateVersionText = m_UpdateVersion != null ? m_UpdateVersion.ToString() : string.Empty;
        }
    }

    public String ChangesText
    {
        get => m_ChangesText;
        set => SetProperty(ref m_ChangesText, value);
    }

    public String AppVersionText
    {
        get => m_AppVersionText;
        set => SetProperty(ref m_AppVersionText, value);
    }

    public String UpdateVersionText
    {
        get => m_UpdateVersionText;
        set => SetProperty(ref m_UpdateVersionText, value);
    }

    public String UpdateSize
    {
        get => m_UpdateSize;
        set => SetProperty(ref m_UpdateSize, value);
    }

    /// <summary>
    /// Each read of these command properties creates a new DelegateCommand. They carry no
    /// CanExecute state, so a fresh instance behaves the same.
    /// </summary>
    public ICommand ClosingCommand => new DelegateCommand(OnClosing);

    public ICommand FlowDocumentLoadedCommand => new DelegateCommand<FlowDocument>(OnFlowDocument_Loaded);

    public ICommand ButtonYesCommand => new DelegateCommand(ButtonYes_Click);

    public ICommand ButtonNoCommand => new DelegateCommand(ButtonNo_Click);

    /// <summary>
    /// Returns whether Startup found an update and prepared the change list. An elevated restart
    /// (the -r switch) skips the question and goes straight into the Yes path.
    /// </summary>
    public bool Checks()
    {
        // do general checks
        var success = Startup();
        if (PreChecks.IsElevatedRestart)
        {
            // no user interaction asked -> automatic restart and elevation
            ButtonYes_Click();
            PreChecks.HideForm = true;
        }

        return success;
    }

    /// <summary>
    /// ListChanges holds Paragraph and List blocks built in Startup. The Cast fails if anything
    /// else is ever added to the list.
    /// </summary>
    public void OnFlowDocument_Loaded(FlowDocument sender)
    {
        // to get rid of the internal "Document is already parented." exception, cast all items as a new list of blocks and add them to the empty flowdocument then
        foreach (Block item in ListChanges.Cast<Block>()) sender.Blocks.Add(item);
    }

    /// <summary>
    /// Either relaunches the tool elevated, or runs the whole update in this process, and then ends
    /// the process. A standard user who cannot elevate gets an error and the process exits before
    /// any update work starts.
    /// </summary>
    public void ButtonYes_Click()
    {
        var message = "ChangesViewModel.ButtonYes_Click";

        // at first check if user is manually starting the tool with administrator permissions and otherwise inform the user that it could not work so good without...
        // for elevated restarts do this check, but answer it with yes by force
        var isAdmin = PreChecks.IsUserAdmin(true);
        PreChecks.UserStatus userRights;
        if (!isAdmin)
            userRights = PreChecks.CanElevateToAdmin(true);
        else
            userRights = PreChecks.UserStatus.UserIsAdmin;

        if (PreChecks.UserStarted) App.StatusViewModel.StatusText = MyResources.MyResource.StatusView_CheckingAdminRights;

        // Only the "cannot elevate, standard user" status aborts here. Other non-admin statuses go
        // on to the restart or update below.
        if (!isAdmin && userRights == PreChecks.UserStatus.UserCannotElevateToAdminIsStandardUser)
        {
            XMLFunctions.ShowMsgBox(MyResources.MyResource.mb_InsuffUserPerm, MyResources.MyResource.mb_InsuffUserPerm_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            Application.Current.Shutdown();
        }

        // Hides the change list before the long blocking work; DoEvents gives the hide a chance to
        // render.
        ChangesViewVisibility = Visibility.Hidden;
        App.DoEvents();

        // On the first run, a user who can elevate gets a new elevated instance instead of an
        // update in this process; RestartElevated ends this process. An instance already started
        // with -r goes straight to ExecuteUpdate.
        if (!PreChecks.IsElevatedRestart && userRights == PreChecks.UserStatus.UserCanElevateToAdmin)
            RestartElevated();
        
        if (ExecuteUpdate())
            m_logger.Info(message + ": Successfully executed update");
        else
            m_logger.Error(message + ": Error occurred during ExecuteUpdate");

        Shutdown();
        Application.Current.Shutdown();
    }

    public void ButtonNo_Click()
    {
        Shutdown();
        Application.Current.Shutdown();
    }

    public void OnClosing()
    {
        Shutdown();
    }

    /// <summary>
    /// Relaunches this executable through the shell with the "runas" verb, which asks for
    /// administrator rights. UseShellExecute must be true for Verb to apply. Both the success and
    /// failure paths then end this process.
    /// </summary>
    private void RestartElevated()
    {
        string message = "ChangesViewModel.RestartElevated";
        var processInfos = new ProcessStartInfo
        {
            FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location) + ".exe"),
            Verb = "runas",
            UseShellExecute = true
        };

        // The new instance gets the same culture and config file, plus -wait so it waits for the
        // application to close and -r so it skips the question. -user is passed on only when this
        // run was started by the user, which keeps the status view behaviour the same.
        if (PreChecks.UserStarted)
            processInfos.Arguments = $"-c={PreChecks.Culture} -user -wait -r -conf=\"{PreChecks.ConfigFile}\"";
        else
            processInfos.Arguments = $"-c={PreChecks.Culture} -wait -r -conf=\"{PreChecks.ConfigFile}\"";
        // The trailing separator is trimmed because a backslash just before the closing quote
        // would escape that quote when the command line is parsed, e.g. -basedir="C:\App\" would
        // swallow the quote.
        if (!string.IsNullOrEmpty(PreChecks.BaseProgramDirectory))
            processInfos.Arguments += $" -basedir=\"{Path.TrimEndingDirectorySeparator(PreChecks.BaseProgramDirectory)}\"";

        try
        {
            Process.Start(processInfos);
            m_logger.Info(message + ": Restart application with administrator permissions");
            Shutdown();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            m_logger.Error(ex, message + ": Failed to restart application with administrator permissions");
            Shutdown();
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Parses switches, applies defaults and the UI culture, reads the config file, and checks
    /// three things: the application is closed, a network is available, and the installed version
    /// is known. It then asks whether an update exists and fills ListChanges. It returns false
    /// after showing a message at the first failed check. Each failure path also calls Shutdown,
    /// which ends the process.
    /// </summary>
    private bool Startup()
    {
        string message = "ChangesViewModel.Startup";
        int updateCheckResult;

        // version of the running changestool application
        var changesTool = Assembly.GetEntryAssembly();
        if (changesTool is not null) ChangesView_Title = string.Format(MyResources.MyResource.ChangesView_Title, changesTool.GetName().Version);

        // read all commandline args
        if (PreChecks.CmdLineArgs.Length != 0)
            foreach (var arg in PreChecks.CmdLineArgs)
                if (arg.StartsWith("-user", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith("/user", StringComparison.CurrentCultureIgnoreCase))
                {
                    // User defined in args
                    PreChecks.UserStarted = true;
                }
                else if (arg.StartsWith("-conf", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith("/conf", StringComparison.CurrentCultureIgnoreCase))
                {
                    // configs file supplied as parameter
                    PreChecks.ConfigFile = arg.Substring(6);
                }
                else if (arg.StartsWith("-basedir", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith("/basedir", StringComparison.CurrentCultureIgnoreCase))
                {
                    // base program folder supplied as parameter
                    PreChecks.BaseProgramDirectory = arg.Substring(9);
                    if (string.IsNullOrEmpty(PreChecks.BaseProgramDirectory))
                        PreChecks.BaseProgramDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // remove backslashes from the beginning if present
                    if (PreChecks.BaseProgramDirectory.StartsWith('\\')) PreChecks.BaseProgramDirectory = PreChecks.BaseProgramDirectory.Substring(1);
                }
                else if (arg.StartsWith("-c", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith("/c", StringComparison.CurrentCultureIgnoreCase))
                {
                    // culture info
                    if (arg.Length == 5)
                        PreChecks.Culture = arg.Substring(3, 2);
                }
                else if (arg.StartsWith("-wait", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith("/wait", StringComparison.CurrentCultureIgnoreCase))
                {
                    // wait for the main application to shut down before starting setup
                    while (PreChecks.IsApplicationRunning()) Thread.Sleep(100);
                }
                else if (arg.StartsWith("-r", StringComparison.CurrentCultureIgnoreCase) || arg.StartsWith("/r", StringComparison.CurrentCultureIgnoreCase))
                {
                    // elevated restart
                    PreChecks.IsElevatedRestart = true;
                }

        // fallback solutions
        if (string.IsNullOrEmpty(PreChecks.BaseProgramDirectory))
            PreChecks.BaseProgramDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // The config file name is later combined with BaseProgramDirectory, so a relative name is
        // resolved against the base directory.
        if (string.IsNullOrEmpty(PreChecks.ConfigFile)) PreChecks.ConfigFile = "UpdateSettings.xml";

        // set culture, overwriting with defined culture in changestool xml, or "en" by default
        try
        {
            // With no -c switch, the first two letters of the installed UI culture are used; for
            // example, "de-DE" gives "de". A name shorter than two characters (such as the
            // invariant culture's empty name) makes Substring throw, and the catch falls back to
            // "en", as does an unknown culture code.
            if (string.IsNullOrEmpty(PreChecks.Culture))
                MyResources.MyResource.Culture = new CultureInfo(CultureInfo.InstalledUICulture.Name.Substring(0, 2));
            else
                MyResources.MyResource.Culture = new CultureInfo(PreChecks.Culture);
        }
        catch (Exception ex)
        {
            MyResources.MyResource.Culture = new CultureInfo("en");
        }

        // check if main app closed
        if (PreChecks.UserStarted)
        {
            App.StatusViewModel.StatusText = MyResources.MyResource.StatusView_CheckingRunningApp;
            App.StatusView!.Show();
        }

        // This check runs after any -wait switch, so an elevated restart normally gets past it. A
        // user-started run with the application still open stops here.
        if (PreChecks.IsApplicationRunning())
        {
            XMLFunctions.ShowMsgBox(MyResources.MyResource.mb_AppRunning, MyResources.MyResource.mb_AppRunning_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return false;
        }

        // prepare read out process by setting all settings back to default if nothing else is defined
        if (PreChecks.UserStarted) App.StatusViewModel.StatusText = MyResources.MyResource.StatusView_ReadingConfigFile;

        // read settings from xml config file
        if (!XMLFunctions.ReadConfigFile(Path.Combine(PreChecks.BaseProgramDirectory, PreChecks.ConfigFile)))
        {
            Shutdown();
            return false;
        }

        // overwrite the application name information
        if (PreChecks.AppName != string.Empty) ImportantNote = string.Format(MyResources.MyResource.ChangesView_lblImportantText, PreChecks.AppName);

        // write out infos to logfile
        m_logger.Info(message + ": General settings:");
        m_logger.Info($"{message}: User started    = {PreChecks.UserStarted}");
        m_logger.Info(message + ": Logfile         = " + PreChecks.GeneralLogfile);
        m_logger.Info(message + ": UpdateInfosFile = " + PreChecks.GeneralUpdateInfosFile);
        m_logger.Info(message + ": Application settings:");
        m_logger.Info(message + ": Name            = " + PreChecks.AppName);
        m_logger.Info(message + ": Executable      = " + PreChecks.AppExecutable);
        m_logger.Info(message + ": Base Path       = " + PreChecks.BaseProgramDirectory);
        m_logger.Info($"{message}: Restart         = {PreChecks.AppRestart}");

        // check if there is any LAN-connnection available, also catches if there is no adapter with a configured standard gateway
        if (PreChecks.UserStarted) App.StatusViewModel.StatusText = MyResources.MyResource.StatusView_CheckingLANConn;
        if (!PreChecks.IsInternetAvailable())
        {
            XMLFunctions.ShowMsgBox(MyResources.MyResource.mb_NoLANConn, MyResources.MyResource.mb_NoLANConn_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return false;
        }

        // get version of running app
        if (PreChecks.UserStarted) App.StatusViewModel.StatusText = MyResources.MyResource.StatusView_GettingCurrentVersion;
        // A null version means the installed executable could not be read, and the tool ends,
        // because there is nothing to compare the update against.
        AppVersion = PreChecks.GetAppVersion(PreChecks.BaseProgramDirectory, PreChecks.AppExecutable);
        if (AppVersion is null)
        {
            XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_CantGetVersionInfo, PreChecks.AppName, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_CantGetVersionInfo_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return false;
        }

        // check if update is available
        if (PreChecks.UserStarted) App.StatusViewModel.StatusText = MyResources.MyResource.StatusView_CheckingUpdates;
        updateCheckResult = PreChecks.IsUpdateAvailable();
        App.StatusView!.Hide();

        // IsUpdateAvailable returns -1 for an error reading the update information and 0 for no
        // newer version. Any other value falls through as "update available".
        if (updateCheckResult == -1)
        {
            XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_CheckUpdInfoFile, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_CheckUpdInfoFile_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return false;
        }

        if (updateCheckResult == 0)
        {
            XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_NoUpdateAvail, PreChecks.AppName), MyResources.MyResource.mb_NoUpdateAvail_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return false;
        }

        // update is available
        // read aload update changes and show them to user if available
        foreach (Change item in PreChecks.UpdateChanges)
            if (!string.IsNullOrEmpty(item.Text))
            {
                if (item.IsTitle)
                    ListChanges.Add(new Paragraph(new Run(item.Text)){
                        FontWeight = FontWeights.Bold,
                        FontStyle = FontStyles.Italic,
                        TextDecorations = TextDecorations.Underline,
                        Margin = new Thickness(0, 5, 0, 5)
                    });
                else
                    ListChanges.Add(new List(new ListItem(new Paragraph(new Run(item.Text)))) { Margin = new Thickness(0, 0, 0, 0) });
            }

        ChangesText = string.Empty;
        return true;
    }

    /// <summary>
    /// Flushes NLog and ends the process with exit code 0, whatever the outcome. Every failure path
    /// in this class ends through here.
    /// </summary>
    private void Shutdown()
    {
        m_logger.Info(message: "ChangesViewModel.Shutdown: Shutdown");
        LogManager.Shutdown();
        Environment.Exit(0);
    }

    /// <summary>
    /// Runs the update steps in a fixed order: download, close the app, uninstall, a 500 ms pause,
    /// install, optional restart. The order matters because the installers must not run while the
    /// old application or its uninstaller is still active. Every failing step deletes the
    /// downloaded temp files before returning false.
    /// </summary>
    public bool ExecuteUpdate()
    {
        var message = "ChangesViewModel.ExecuteUpdate";
        // The text is set, layout is updated, and a short sleep runs before Show and DoEvents.
        // This gives the status window a chance to display the new text before the UI thread
        // blocks in the next step.
        App.StatusViewModel.StatusText = string.Format(MyResources.MyResource.StatusView_Downloading, PreChecks.AppName);
        App.StatusView.UpdateLayout();
        Thread.Sleep(150);
        App.StatusView.Show();
        App.DoEvents();

        // The registry decides both which file set is downloaded and which uninstaller runs.
        GetInstallationInfosFromRegistry(PreChecks.AppName, out var isMSIInstallation, out var msiProductGuid, out var isNSISInstallation);

        // download all installation files
        if (!DownloadFiles(isMSIInstallation && !isNSISInstallation))
        {
            DeleteTemporaryFiles(m_DownloadedFiles);
            return false;
        }

        // close the running application
        if (!CloseApp())
        {
            DeleteTemporaryFiles(m_DownloadedFiles);
            return false;
        }

        // uninstall old version
        App.StatusViewModel.StatusText = MyResources.MyResource.StatusView_Uninstalling;
        App.StatusView.UpdateLayout();
        Thread.Sleep(150);
        App.StatusView.Show();
        App.DoEvents();

        if (!UninstallOldVersions(isMSIInstallation, msiProductGuid, isNSISInstallation))
        {
            DeleteTemporaryFiles(m_DownloadedFiles);
            return false;
        }

        // wait a bit so that every uninstall or installation process ended
        Thread.Sleep(500);

        // install new version
        App.StatusViewModel.StatusText = string.Format(MyResources.MyResource.StatusView_Installing, PreChecks.AppName);
        App.StatusView.UpdateLayout();
        Thread.Sleep(150);
        App.StatusView.Show();
        App.DoEvents();

        if (!InstallUpdate())
        {
            DeleteTemporaryFiles(m_DownloadedFiles);
            return false;
        }

        // restart
        if (PreChecks.AppRestart)
        {
            var startFile = Path.Combine(PreChecks.BaseProgramDirectory, Path.GetFileNameWithoutExtension(PreChecks.AppExecutable) + ".exe");
            try
            {
                Process.Start(startFile);
                m_logger.Info(message + ": Starting update version: " + startFile);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, message + ": Error while trying to start updated version: " + startFile);
            }
        }

        App.StatusView.Hide();
        DeleteTemporaryFiles(m_DownloadedFiles);
        return true;
    }

    /// <summary>
    /// Removes the installed version with the uninstaller matching the registry findings. If both
    /// flags are set, the NSIS branch runs first, then the MSI branch. With neither flag set,
    /// nothing runs and the result is true. Any exception shows a warning and returns false.
    /// </summary>
    private bool UninstallOldVersions(bool isMSIInstallation, string msiProductGuid, bool isNSISInstallation)
    {
        string message = "ChangesViewModel.UninstallOldVersions";
        var uninstall = new Process();
        uninstall.StartInfo.UseShellExecute = true;

        try
        {
            // uninstall old version for ...
            // NSIS installation
            if (isNSISInstallation)
            {
                var uninstallString = m_NsisUninstallString;
                // "/S" is added only when an uninstall string exists. The Process.Start call below
                // needs a non-empty FileName anyway; otherwise it throws and ends up in the catch.
                if (!string.IsNullOrEmpty(uninstallString)) uninstall.StartInfo.Arguments = "/S"; // start without gui
                uninstall.StartInfo.FileName = uninstallString;
                uninstall.StartInfo.Verb = "runas";
                uninstall.Start();
                m_logger.Info(message + ": Uninstall started, arguments = " + uninstall.StartInfo.Arguments);

                // get status opf uninstall process
                var uninst = Process.GetProcesses().Where(p => p.ProcessName.Equals("Un_A") || p.ProcessName.Equals("Un"));

                // wait until uninstall process is running (will be later ended by itself!)
                while (!uninst.Any() && !uninstall.HasExited)
                {
                    uninst = Process.GetProcesses().Where(p => p.ProcessName.Equals("Un_A") || p.ProcessName.Equals("Un"));
                    Thread.Sleep(50);
                    App.DoEvents();
                }

                // if the process of uninstall is running, keep waiting (will be later ended by itself!), wait until it's over, because else the main app could be started before
                while (uninst.Any())
                {
                    uninst = Process.GetProcesses().Where(p => p.ProcessName.Equals("Un_A") || p.ProcessName.Equals("Un"));
                    Thread.Sleep(100);
                    App.DoEvents();
                }
            }

            // MSI installation
            if (isMSIInstallation && !string.IsNullOrEmpty(msiProductGuid))
            {
                var uninstallString = "msiexec.exe";
                var logFile = Log.GetLogFileWithPath("msi_uninstall_log");
                // /x removes the product by its GUID; /quiet shows no UI; /L*v+ writes a verbose
                // log and appends to the file from Log.GetLogFileWithPath.
                uninstall.StartInfo.Arguments = $"/x {msiProductGuid} /quiet /L*v+ \"{logFile}\"";
                // restart always after MSI installation of update
                if (!PreChecks.AppRestart) PreChecks.AppRestart = true;
                uninstall.StartInfo.FileName = uninstallString;
                uninstall.StartInfo.Verb = "runas";
                uninstall.Start();
                m_logger.Info(message + ": Uninstall started, arguments = " + uninstall.StartInfo.Arguments);

                // wait for end of forced MSI uninstall
                while (!uninstall.HasExited)
                {
                    Thread.Sleep(100);
                    App.DoEvents();
                }
            }

            // all other ways of installation not relevant to us...
        }
        catch (Exception ex)
        {
            m_logger.Error(ex, message + ": Unexpected exception occurred while removing product");
            XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_UninstallOldVersion, PreChecks.AppName, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_UninstallOldVersion_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs each downloaded .exe or .msi in download order and waits for each to exit before
    /// starting the next. Other file types are skipped. The first exception shows an error and
    /// returns false, and no later files are run. The exit codes of the installers are not checked.
    /// </summary>
    private bool InstallUpdate()
    {
        const string message = "ChangesViewModel.InstallUpdate";
        var isMsiInstallation = false;
        // One Process object is reused for every file, so StartInfo values set for one file stay
        // in place for the next unless they are overwritten.
        var process = new Process();

        // show only gui input dialogs
        process.StartInfo.UseShellExecute = true;

        foreach (var file in m_DownloadedFiles)
            if (!string.IsNullOrEmpty(file))
                if (file.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase) || file.EndsWith(".msi", StringComparison.CurrentCultureIgnoreCase))
                {
                    try
                    {
                        // we are doing the EXE and MSI installation manually but  still a bit diffirent...
                        if (file.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // directly start the exe manually, because pure install requirements of the manufacturer arent't really known
                            process.StartInfo.FileName = file;
                            // The status window is hidden so the interactive installer's own UI is
                            // not covered.
                            App.StatusView.Hide();
                        }
                        else // is .msi
                        {
                            // silently start OS msi installer in background instead
                            isMsiInstallation = true;
                            process.StartInfo.FileName = "msiexec.exe";
                            var logFile = Log.GetLogFileWithPath("msi_install_log");
                            // /i installs from the downloaded package quietly and appends a
                            // verbose log to the file from Log.GetLogFileWithPath.
                            process.StartInfo.Arguments = $"/i \"{file}\" /quiet /L*v+ \"{logFile}\"";
                        }

                        process.StartInfo.Verb = "runas";
                        process.Start();
                        m_logger.Info(message + ": Install started, " + (isMsiInstallation ? "arguments: " + process.StartInfo.Arguments : "filename: " + file));

                        while (!process.HasExited)
                        {
                            Thread.Sleep(100);
                            App.DoEvents();
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, message + ": Unexpected exception occurred while installing the file " + file);
                        XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_InstallFailedWithUnexpError, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_InstallFailed_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }

        return true;
    }

    #region "Structures"

    /// <summary>
    /// One entry per file to download: Filename holds the full download URL, and Size holds the
    /// length in MB, shown next to the file name.
    /// </summary>
    public struct DownloadUpdateFiles
    {
        public string? Filename;
        public double Size;
    }

    #endregion

    /// <summary>
    /// Closing the progress window cancels the shared token. This also happens when DownloadFiles
    /// closes the window itself at the end, and the token is never reset.
    /// </summary>
    private void ProgView_Closing(object? sender, CancelEventArgs e)
    {
        m_cts.Cancel();
    }

    /// <summary>
    /// Works in two passes. The first asks the server for every file's length to size the progress
    /// bar, and any failure aborts before anything is downloaded. The second downloads each file
    /// into the temp folder, one after the other. The UI thread polls the completion flags between
    /// files. With no matching downloads configured, the loop never sets success, so the result is
    /// false.
    /// </summary>
    private bool DownloadFiles(bool isMSIInstallation)
    {
        string message = "ChangesViewModel.DownloadFiles";
        string filename;
        string destination;
        string[] filenameSplit = [];

        var success = false;

        var locFileInfo = default(DownloadUpdateFiles);
        var listFiles = new List<DownloadUpdateFiles>();

        // initialize
        ProgView = new DownloadProgressView();
        ProgView.pbTotal.Value = 0;
        m_ProgBarMaximum = 0;
        ProgView.Cursor = Cursors.Wait;
        m_DownloadCancelled = false;

        // loop through all files
        // of MSI or of EXE installation
        foreach (var item in PreChecks.UpdateDownloads.Where(entry => entry.Type == (isMSIInstallation ? FileItemType.MSI : FileItemType.Standalone)))
            try
            {
                var thisLength = (int)FileDownloader.GetRemoteFileLength(item.Url);
                // update the file info with the actual size
                locFileInfo.Filename = item.Url;
                // Example: 5,242,880 bytes >> 10 gives 5120 KB, and 5120 / 1024 gives 5.00 MB.
                // Lengths are cast to int before the shift.
                locFileInfo.Size = (thisLength >> 10) / 1024d;
                // The progress bar maximum is the sum of all file lengths, so the bar shows total
                // progress across files, not progress per file.
                m_ProgBarMaximum += thisLength;
                listFiles.Add(locFileInfo);
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, message + ": Unexpected exception occurred while getting Content-Length for file '" + item.Url + "'");
                XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_DownloadFiles, item.Url, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_DownloadFiles_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

        ProgView.pbTotal.Maximum = m_ProgBarMaximum;

        // Display the Download form until the download completes
        App.StatusView!.Hide();
        ProgView.Show();
        ProgView.UpdateLayout();
        Thread.Sleep(50);

        // all values read in, start downloading
        try
        {
            foreach (var locFile in listFiles)
            {
                FileDownloader? fileDownloader;

                filename = locFile.Filename;
                // check if we really have an item to download
                if (!string.IsNullOrEmpty(filename))
                {
                    m_logger.Info(message + ": Start download of file " + filename);

                    // split URL to get file name
                    filenameSplit = filename.Split('/');
                    // The save name is the last URL segment; for example, "a/b/setup.msi" gives
                    // "setup.msi". If that segment is empty (the URL ends in '/'), the whole URL
                    // is used as the name.
                    var saveFilename = filenameSplit.Length > 0 ? (string)filenameSplit.GetValue(filenameSplit.Length - 1) : filename;
                    // find a location for the file: possibly temp dir
                    destination = Path.Combine(Path.GetTempPath(),  string.IsNullOrEmpty(saveFilename) ? filename : saveFilename);

                    // and show it on the progress bar
                    ProgView.currentFile.Content = $"{saveFilename} ({locFile.Size:N2} MB)";
                    ProgView.UpdateLayout();
                    Thread.Sleep(50);

                    // make sure the progress bars distinguish between separate downloads
                    fileDownloader = new FileDownloader();
                    fileDownloader.DownloadProgressChanged += OnDownloadProgressChanged;
                    fileDownloader.DownloadFileCompleted += OnFileDownloadCompleted;

                    // let the show begin
                    try
                    {
                        // The download runs on a background task with the shared token. Its
                        // progress and completion come back through the two event handlers
                        // registered above, which set the flags polled below.
                        Task.Factory.StartNew(async () => { await fileDownloader.DownloadFileAsync(locFile.Filename, destination, m_cts.Token); });
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, message + ": Unexpected exception occurred while downloading file " + filename);
                        XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_DownloadFiles, filename, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_DownloadFiles_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    // Wait until the download process completes
                    while (!(m_FilesCompleted || m_DownloadCancelled))
                    {
                        Thread.Sleep(150);
                        App.DoEvents();
                    }

                    m_FilesCompleted = false;

                    if (m_DownloadCancelled)
                    {
                        m_logger.Info(message + ": User cancelled downloading");
                        ProgView.Close();
                        return false;
                    }

                    Thread.Sleep(150);

                    // check if the downloaded file exists and log the process
                    if (File.Exists(destination))
                    {
                        m_DownloadedFiles.Add(destination);
                        m_logger.Info($"{message}: File {locFile.Filename} downloaded to destination {destination}");
                        // in contrast to exe files we can't report the results of an msi processing
                        // report downloading of update, no matter if installation was ok or not
                        SmartAssembly.ReportUsage.UsageCounter.ReportUsage("Update download successful");
                        success = true;
                    }
                    else
                    {
                        m_logger.Error(message + ": Something went wrong while downloading file " + locFile.Filename);
                        success = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            m_logger.Error(ex, message + ": An unexpected error occurred while downloading a file");
            success = false;
        }

        ProgView.Close();
        return success;
    }

    /// <summary>
    /// Reads one value from the 64-bit HKLM view. A missing key or value gives an empty string,
    /// because the default is "" and Convert.ToString(null) also returns "". Any exception also
    /// returns an empty string.
    /// </summary>
    private static string RegistryHklmValue(string keyName, string valueName)
    {
        try
        {
            return Convert.ToString(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyName)?.GetValue(valueName, ""));
        }
        catch (Exception ex)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The downloader reports cumulative bytes for the current file, and this turns each report
    /// into an increment for the total bar. A count lower than the last one means a new file has
    /// started, so the count itself is the increment. Example: last 900 and now 200 adds 200; last
    /// 200 and now 700 adds 500.
    /// </summary>
    private void OnDownloadProgressChanged(long downloadedBytes)
    {
        // We need to re-calcualte the downloaded bytes difference,
        // since on file change we must start from 0
        long diffDownloadedBytes;
        if (downloadedBytes < m_LastDownloadedBytes)
            diffDownloadedBytes = downloadedBytes;
        else
            diffDownloadedBytes = downloadedBytes - m_LastDownloadedBytes;
        m_LastDownloadedBytes = downloadedBytes;

        // Show the correct progress and current download values
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // This runs inside Dispatcher.BeginInvoke, on the UI thread, so SetPbTotalValue
            // returns the new bar value as a double. The "is double" test skips the other return
            // value, a DispatcherOperation from the off-thread path.
            dynamic? newTotal = SetPbTotalValue(diffDownloadedBytes);
            if (newTotal != null && newTotal is double)
            {
                // Both totals use the same bytes-to-MB conversion as the file sizes; for example,
                // a total of 1,048,576 becomes "1.00 MB".
                SetlblDownloadedText($"{((int)newTotal >> 10) / 1024d:N2} MB / {(m_ProgBarMaximum >> 10) / 1024d:N2} MB");
            }
        });
    }

    public delegate object SetPbTotalValueCallback(long value);

    /// <summary>
    /// Adds value to the total bar and returns the new value when called on the bar's thread. From
    /// another thread, it posts itself to the dispatcher and returns that DispatcherOperation
    /// instead. It returns null when no progress window exists.
    /// </summary>
    public object? SetPbTotalValue(long value)
    {
        if (ProgView == null) return null;
        
        object? retValue = null;

        if (ProgView.pbTotal.Dispatcher.CheckAccess())
        {
            // this property may only be called from the thread that owns the control!!!
            retValue = ProgView.pbTotal.Value + value;
            ProgView.pbTotal.Value += value;
        }
        else
        {
            SetPbTotalValueCallback cb = SetPbTotalValue;
            return ProgView.pbTotal.Dispatcher.BeginInvoke(cb, value);
        }

        return retValue;
    }

    public delegate void SetlblDownloadedTextCallback(string text);

    /// <summary>
    /// Sets the downloaded-size label, posting itself to the window's dispatcher when called from
    /// another thread. It does nothing without a progress window.
    /// </summary>
    public void SetlblDownloadedText(string text)
    {
        if (ProgView == null) return;
        
        if (ProgView.lblDownloaded.Dispatcher.CheckAccess())
        {
            // this property may only be called from the thread that owns the control!!!
            ProgView.lblDownloaded.Text = text;
        }
        else
        {
            SetlblDownloadedTextCallback cb = SetlblDownloadedText;
            ProgView.Dispatcher.BeginInvoke(cb, text);
        }
    }

    /// <summary>
    /// Turns the downloader's completion report into the flags DownloadFiles polls. Cancellation is
    /// checked first, so a cancelled download sets only m_DownloadCancelled and shows no error. An
    /// error logs the inner exception when there is one, also sets m_DownloadCancelled, and shows
    /// the message.
    /// </summary>
    private void OnFileDownloadCompleted(bool result, Exception? ex)
    {
        string message = "ChangesViewModel.OnFileDownloadCompleted";
        if (m_cts.IsCancellationRequested)
        {
            m_DownloadCancelled = true;
            return;
        }

        if (ex is not null)
        {
            if (ex.InnerException != null)
            {
                m_logger.Error(ex.InnerException, message);
            }
            else
            {
                m_logger.Error(ex, message);
            }

            m_DownloadCancelled = true;
            XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_UnexpectedErrorWhileDownloading, ex.Message),
                MyResources.MyResource.mb_DownloadFiles_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else
        {
            m_FilesCompleted = true;
        }
    }

    /// <summary>
    /// Deletes each listed file, skipping empty entries. A FileNotFoundException is ignored and the
    /// loop continues. Any other exception shows a warning and stops at that file, and false is
    /// returned.
    /// </summary>
    private bool DeleteTemporaryFiles(List<string> FilesToDelete)
    {
        string message = "ChangesViewModel.DeleteTemporaryFiles";

        // clean up all possibly downloaded temporary files
        foreach (var filename in FilesToDelete)
            if (!string.IsNullOrEmpty(filename))
                try
                {
                    File.Delete(filename);
                    m_logger.Info(message + ": File " + filename + " was successfully deleted");
                }
                catch (Exception ex)
                {
                    // in case file really does not exist skip it and check the next
                    if (!ex.GetType().Equals(typeof(FileNotFoundException)))
                    {
                        m_logger.Error(ex, message + ": Unexpected exception occurred while deleting file " + filename);
                        XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_DeletingTempFilesFailed, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_DeletingTempFilesFailed_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }

        return true;
    }

    /// <summary>
    /// Closes the application named in AppExecutable before uninstalling. The name must split on
    /// '.' into exactly two parts; for example, "App.exe" gives process name "App", while
    /// "My.App.exe" has three parts and fails with a warning.
    /// </summary>
    private bool CloseApp()
    {
        string message = "ChangesViewModel.CloseApp";

        // split procname if it exists to kill it after the update
        var appStrip = PreChecks.AppExecutable.Split('.');
        if (appStrip.GetLength(0) == 2)
        {
            Process[] runningProcess = Process.GetProcessesByName(appStrip[0]);
            if (runningProcess.GetLength(0) > 0)
            {
                // Only the first matching process is asked to close its main window. If
                // CloseMainWindow returns false, that process is killed.
                if (!runningProcess[0].CloseMainWindow()) runningProcess[0].Kill();
                // Waits, polling every 50 ms, until no process with that name is left, including
                // any that were not asked to close. There is no timeout.
                while (Process.GetProcessesByName(appStrip[0]).Length != 0)
                {
                    Thread.Sleep(50);
                    App.DoEvents();
                }

                m_logger.Info(message + ": Application '" + PreChecks.AppExecutable + "' was closed");
            }
            else
            {
                m_logger.Info(message + ": Application '" + PreChecks.AppExecutable + "' was not running");
            }

            return true;
        }

        m_logger.Error(message + ": Splitting of executable name '" + PreChecks.AppExecutable + "' failed");
        XMLFunctions.ShowMsgBox(string.Format(MyResources.MyResource.mb_CloseApp, PreChecks.AppName, MyResources.MyResource.mb_Common_FurtherInfosInLog), MyResources.MyResource.mb_CloseApp_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Scans the 64-bit HKLM uninstall entries for an entry whose DisplayName equals appName
    /// exactly. From its uninstall string it decides whether the app is an MSI install (with
    /// product GUID) or an NSIS install. All outputs and the static NSIS uninstall string are reset
    /// first, so a previous scan leaves nothing behind.
    /// </summary>
    public static void GetInstallationInfosFromRegistry(string appName, out bool isMSIInstallation, out string msiProductGuid, out bool isNSISInstallation)
    {
        isMSIInstallation = false;
        msiProductGuid = string.Empty;
        isNSISInstallation = false;
        m_NsisUninstallString = string.Empty;

        // search uninstall commando in registry, if application was installed with NSIS setup
        const string regUninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        RegistryKey localMachineReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        RegistryKey? regUninstallKey = localMachineReg.OpenSubKey(regUninstallPath);

        if (regUninstallKey is not null)
        {
            foreach (var regUninstallItemKey in regUninstallKey.GetSubKeyNames().Select(keyName => regUninstallKey.OpenSubKey(keyName)))
            {
                if (regUninstallItemKey is not null)
                {
                    var productName = regUninstallItemKey.GetValue("DisplayName") as string;
                    if (!string.IsNullOrEmpty(productName) && productName == appName)
                    {
                        // check if uninstall string contains a path to an exe file -> look for NSIS setup uninstaller
                        var regUninstallString = regUninstallItemKey.GetValue("UninstallString")?.ToString();
                        if (!string.IsNullOrEmpty(regUninstallString))
                        {
                            // The Contains check is case-sensitive. For example, "MsiExec.exe
                            // /I{GUID}" sets the MSI flag and gives "{GUID}" as msiProductGuid,
                            // and the scan stops at this entry.
                            if (regUninstallString.Contains("MsiExec.exe /I"))
                            {
                                // "MsiExec.exe /I[{}(4 guid characters seperated by -)]" -> this is an MSI installation
                                isMSIInstallation = true;
                                msiProductGuid = regUninstallString.Replace("MsiExec.exe /I", "").Trim();
                                break;
                            }

                            // An "Uninst.exe" entry does not stop the scan, so a later matching
                            // MSI entry can still set the MSI flags, and both installs are then
                            // reported.
                            if (regUninstallString.Contains("Uninst.exe")) { isNSISInstallation = true; m_NsisUninstallString = regUninstallString; }
                        }
                    }
                }
            }
            
            // ... and clean up
            regUninstallKey.Close();
        }

        localMachineReg.Close();
    }
}
