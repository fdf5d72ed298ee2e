/*
 * Drives a live video stream page: it plays a device stream through a VLC control, and from that
 * stream it can record to MP4, take annotated snapshots and add timed text notes that are merged
 * into the recording as subtitles. Navigation wires everything up. OnNavigatedTo takes the VLC
 * control and ink canvas from the active view, creates the player, subscribes its events and fills
 * the title bar, and OnNavigatedFrom stops playback and removes those handlers. VLC events drive
 * most state changes, and file work runs on background tasks that report back through the WPF
 * dispatcher. A shared busy flag, a pending exit action and a remembered resume action make app
 * close, back and stream switching wait until recordings, snapshots and unsaved drawings are
 * handled.
 */
using NLog;
using Notifications.Wpf.Core;
using Prism.Commands;
using Prism.Navigation;
using Prism.Regions;
using Prism.Services;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using dalviNo.Common;
using dalviNo.Extensions;
using dalviNo.Helper;
using dalviNo.Interfaces;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.Controls;
using dalviNo.Properties;
using dalviNo.Views;
using dalviNo.Windows;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Image = System.Drawing.Image;

namespace dalviNo.ViewModels
{
    /// <summary>
    /// Also observes the close-app service, which calls Update when the application wants to shut
    /// down, so that open work can be finished before the main window closes.
    /// </summary>
    public class StreamPlayerViewModel : ActionViewModelBase, IObserver
    {
        // ############################################################################################################
        // Constructors, runtime & navigation events

        #region Constructors, runtime & navigation events

        private const string ID_TEXT = "{id}";
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly ICloseAppService m_closeAppService;
        private readonly IDialogService m_dialogService;
        private readonly IRegionManager m_regionManager;
        private readonly ITitleBarService m_titleBarService;
        private readonly ISettingsManager m_settingsManager;
        private readonly LabelLabelItem m_recordingButton;
        private readonly LabelLabelItem m_stream1Button;
        private readonly LabelLabelItem m_stream2Button;
        private readonly LabelLabelItem m_closeButton;
        /// <summary>
        /// Name of the frame file VLC writes into App.AppTmpPath for a normal snapshot.
        /// FetchSnapshotBitmapsAndSaveSnapshot reads it and then deletes it.
        /// </summary>
        private readonly string m_vlcTempFilename = "vlc_temp_filename.png";
        /// <summary>
        /// PNG in App.AppTmpPath that holds the rendered ink canvas until it is merged over the
        /// video frame.
        /// </summary>
        private readonly string m_tempAnnotationFilename = "temp_annotation_snapshot.png";
        /// <summary>
        /// URL currently played. SystemResumed reuses it to restart playback after the player was
        /// disposed.
        /// </summary>
        private string m_streamURL;
        private string m_lastRecordFileName = "";
        /// <summary>
        /// Base name of the current recording, made from the start date and time plus "_recording".
        /// It names the moved MP4, the "_src" intermediate and the subtitle file.
        /// </summary>
        private string m_recordingFilenameWithoutExtension;
        /// <summary>
        /// True while the pending snapshot is the frozen frame shown behind the ink canvas, and
        /// false for a snapshot that is saved to the storage folder. MediaPlayer_SnapshotTaken
        /// branches on it.
        /// </summary>
        private bool m_snapshotForAnnotation = false;
        /// <summary>
        /// Counter for the frozen-frame files in App.AppContentPath. It goes up after each load, so
        /// every freeze reads and deletes its own file.
        /// </summary>
        private long m_tempSnapshotFileIndex = 0;
        /// <summary>
        /// Set when the app asked to close. Completion points such as the end of a recording and a
        /// saved snapshot then call CloseMainWindow. ContinueDrawing clears it again.
        /// </summary>
        private bool m_waitingForCompletion = false;
        /// <summary>
        /// False from the start of a recording until its background move or merge has ended.
        /// UpdateIsBusy counts the app as busy while it is false.
        /// </summary>
        private bool m_recordingFinished = true;
        /// <summary>
        /// Full path of the subtitle file for the running recording. It is null when no note was
        /// written, and that tells the stop logic whether a merge is needed.
        /// </summary>
        private string m_srtFileWithPath = null;
        /// <summary>
        /// Open stream for the subtitle file. It is created lazily on the first note and closed
        /// before the merge.
        /// </summary>
        private FileStream m_srtFileStream = null;
        /// <summary>
        /// Running number written as the first line of each subtitle entry. It restarts at 0 with
        /// each new subtitle file.
        /// </summary>
        private int m_subtitleIndex = 0;
        /// <summary>
        /// Time when the note box was opened. It holds player milliseconds for RTSP and DateTime
        /// ticks otherwise, so it must always be compared with m_playbackTimeStartRecording in the
        /// same unit.
        /// </summary>
        private long m_playbackTimeNoteStartTime = 0;
        /// <summary>
        /// Recording start time, taken in MediaPlayer_OnRecord in the same unit as the note start.
        /// A value of 0 means "not set yet", and ToggleRecord resets it to 0 when a recording
        /// starts.
        /// </summary>
        private long m_playbackTimeStartRecording = 0;
        /// <summary>
        /// Guards against overlapping stream switches. ToggleStream sets it, and
        /// MediaPlayer_Playing clears it once the new stream plays.
        /// </summary>
        private bool m_isSwitchingStreams = false;
        /// <summary>
        /// Remembers that a stream switch was postponed because strokes were present. SaveSnapshot
        /// and DiscardDrawing then finish the switch instead of running the resume action.
        /// </summary>
        private bool m_toggleStreamWithActiveAnnotation = false;
        /// <summary>
        /// Action held back until the annotation snapshot has been rendered to disk.
        /// MediaPlayer_SnapshotTaken takes it and runs it once.
        /// </summary>
        private Action m_pendingSnapshotExitAction;
        private Vlc.DotNet.Wpf.VlcControl m_vlcControl;
        private Viewbox m_inkCanvasViewbox;
        private InkCanvas m_inkCanvas;
        /// <summary>
        /// Second VLC control used only to transcode the recording with its subtitles burned in. It
        /// is created per merge and disposed afterwards.
        /// </summary>
        private Vlc.DotNet.Wpf.VlcControl m_mergingPlayerControl;
        /// <summary>
        /// Progress window shown while a subtitle merge runs. Its maximum is the video duration in
        /// milliseconds.
        /// </summary>
        private Progress m_mergeProgressDlg;
        /// <summary>
        /// What to do once the annotation popup has been answered. It is read and reset to None by
        /// ExecuteExitAction.
        /// </summary>
        private SelectedAction m_resumeAction;
        /// <summary>
        /// Exists only for devices that need the app recording state polled. StartPolling and
        /// StopPolling drive it.
        /// </summary>
        private Polling m_polling;
        /// <summary>
        /// Set when SystemSuspended stopped a recording, so that SystemResumed starts a new one.
        /// </summary>
        private bool m_wasRecordingActive;
        /// <summary>
        /// Set when SystemSuspended disposed a playing control, so that SystemResumed recreates the
        /// player and plays m_streamURL again.
        /// </summary>
        private bool m_wasMediaPlayerActive;
        /// <summary>
        /// Outcome of MergeSubtitles. Success leads to deleting the intermediate video and subtitle
        /// files.
        /// </summary>
        private enum MergeResult
        {
            Success,
            Failed,
            Canceled
        }
        /// <summary>
        /// Resume target after the unsaved-drawing popup. None starts at 1, and any value without a
        /// case in ExecuteExitAction, such as None or Files, does nothing there.
        /// </summary>
        private enum SelectedAction
        {
            None = 1,
            Back,
            Files,
            Play,
            Close
        }

        /// <summary>
        /// Design-time constructor. It turns recording on only inside the designer so that the
        /// record button looks enabled, and runtime code must not call it.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public StreamPlayerViewModel() : base(null, null)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                IsRecordingAllowed = true;
            }
        }

        /// <summary>
        /// Builds the title-bar buttons once. They are added to and removed from the title bar on
        /// each navigation. The parameter of both stream buttons is ignored, because each click
        /// simply flips between stream 1 and stream 2.
        /// </summary>
        public StreamPlayerViewModel(IRegionManager regionManager, ICloseAppService closeAppService, IDialogService dialogService, NotificationManager notificationManager, ITitleBarService titleBarService, ISettingsManager settingsManager) : base(regionManager, notificationManager)
        {
            m_closeAppService = closeAppService;
            m_dialogService = dialogService;
            m_regionManager = regionManager;
            m_titleBarService = titleBarService;
            m_settingsManager = settingsManager;

            m_recordingButton = new LabelLabelItem
            {
                Icon = Icons.icon_v3_record,
                ClickCommand = new DelegateCommand(ToggleRecord)
            };
            m_stream1Button = new LabelLabelItem
            {
                Text = "Stream 1",
                ClickCommand = new DelegateCommand<string>((streamId) =>
                {
                    ToggleStream();
                })
            };
            m_stream2Button = new LabelLabelItem
            {
                Text = "Stream 2",
                ClickCommand = new DelegateCommand<string>((streamId) =>
                {
                    ToggleStream();
                })
            };
            m_closeButton = new LabelLabelItem
            {
                Text = Properties.Resources.common__actions__close,
                Icon = Icons.icon_v3_close,
                IconAlignment = System.Windows.TextAlignment.Right,
                IconLocation = System.Windows.TextAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0),
                ClickCommand = new DelegateCommand(CloseClicked)
            };
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Registers for the close notification (Update). OnNavigatedFrom detaches again.
            m_closeAppService.Attach(this);

            // The VLC control, ink canvas viewbox and ink canvas come from the active view. If the
            // view is not found they stay null, and CreateMediaPlayer and the later player checks
            // then skip their work.
            var activeView = PrismRegionHelper.GetActiveViewForRegion(RegionManager, RegionNames.GetRegionForUri(PageUris.StreamPlayer)) as StreamPlayerView;
            m_vlcControl = activeView?.VlcControl;
            m_inkCanvasViewbox = activeView?.InkCanvasViewbox;
            m_inkCanvas = activeView?.InkCanvas;

            // Must run before the IsPlaying check below, because MediaPlayer only exists after
            // CreatePlayer.
            CreateMediaPlayer();

            if (Device.RequiresPollingOfAppRecordingState)
            {
                // Passes StartPolling, CloseHandlers, a command that goes Back and
                // UpdateAppRecordingState to the Polling helper, together with a five-second
                // TimeSpan.
                m_polling = new Polling(nameof(StreamPlayerViewModel), () =>
                {
                    StartPolling();
                }, () =>
                {
                    CloseHandlers();
                }, Device, new DelegateCommand<object>((commResult) =>
                {
                    Back();
                }), () =>
                {
                    UpdateAppRecordingState();
                }, TimeSpan.FromSeconds(5), 0);

                StartPolling();
            }
            else
            {
                // Without polling nothing can report the device recording state, so recording is
                // simply allowed.
                IsRecordingAllowed = true;
            }

            if (m_vlcControl != null && !m_vlcControl.SourceProvider.MediaPlayer.IsPlaying())
            {
                StartPlayer();
            }

            // The brush width is divided by the viewbox factor so that strokes keep the same
            // on-screen size when the viewbox scales. For example, BrushSize 10 with a factor of 2
            // gives a width of 5 in canvas units, and without a viewbox the factor is 1.0.
            DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = BrushColor,
                Width = BrushSize / (m_inkCanvasViewbox != null ? m_inkCanvasViewbox.GetScaleXFactor() : 1.0),
                Height = BrushSize / (m_inkCanvasViewbox != null ? m_inkCanvasViewbox.GetScaleYFactor() : 1.0)
            };

            // Composer mode shows the two stream selector buttons instead of the record button.
            if (Device.IsComposerMode)
            {
                m_titleBarService.AltCenterButtons?.Add(m_stream1Button);
                m_titleBarService.AltCenterButtons?.Add(m_stream2Button);
            }
            else
            {
                m_titleBarService.AltCenterButtons?.Add(m_recordingButton);
            }

            // The right-hand buttons are replaced so that this page shows its own close button in
            // front of the shared settings button.
            m_titleBarService.RightButtons?.Clear();
            m_titleBarService.RightButtons?.Add(m_closeButton);
            m_titleBarService.RightButtons?.Add(MainWindow.SettingsButton);
            m_titleBarService.AreButtonsEnabled = true;
        }

        /// <summary>
        /// Restores the title bar at once, but stops playback on a worker thread. Event handlers
        /// are removed and base navigation runs only after Stop has returned, so no VLC callbacks
        /// arrive for handlers that are already gone.
        /// </summary>
        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(OnNavigatedFrom)}";

            m_titleBarService.AltCenterButtons?.Clear();
            m_titleBarService.RightButtons?.Clear();
            m_titleBarService.RightButtons?.Add(MainWindow.SettingsButton);
            m_closeAppService.Detach(this);

            Task.Run(() =>
            {
                try { m_vlcControl?.SourceProvider?.MediaPlayer?.Stop(); }
                catch (Exception ex) { m_logger.Error(ex, $"{locFunctionName}: Error while stopping media player"); }
            }).ContinueWith(t =>
            {
                try { CloseHandlers(); }
                catch (Exception ex) { m_logger.Error(ex, $"{locFunctionName}: Error while closing handlers"); }

                base.OnNavigatedFrom(navigationContext);
            });
        }

        /// <summary>
        /// The app counts as busy while recording, annotating, holding a non-empty subtitle file,
        /// finishing a recording, or while a snapshot is being processed. The last case is
        /// IsSnapshotActive false once loading is over; before the first frame plays, IsLoading
        /// keeps this term false.
        /// </summary>
        private void UpdateIsBusy()
        {
            m_closeAppService.IsAppBusy = IsRecording || IsAnnotationActive || m_srtFileStream?.Length > 0 || !m_recordingFinished || (!IsSnapshotActive && !IsLoading);
        }

        /// <summary>
        /// Only the close-app service triggers this. Setting the waiting flag first lets the
        /// asynchronous recording and snapshot paths close the main window when they finish.
        /// </summary>
        public void Update(ISubject sender)
        {
            if (sender is ICloseAppService)
            {
                m_waitingForCompletion = true;

                FinishAnnotationAndRecordingOnCloseApp();
            }
        }
        #endregion

        // ############################################################################################################
        // ViewModel Bindings

        #region ViewModel Bindings

        public bool IsAnnotationActive { get => m_isAnnotationActive; set { if (SetProperty(ref m_isAnnotationActive, value)) UpdateIsBusy(); } }
        private bool m_isAnnotationActive = false;

        /// <summary>
        /// Besides raising the change, the setter recolours the record icon: highlighted while
        /// recording and grey otherwise.
        /// </summary>
        public bool IsRecording { get => m_isRecording; set { if (SetProperty(ref m_isRecording, value)) { UpdateIsBusy(); m_recordingButton.IconColorDefault = m_recordingButton.IconColorMouseOver = m_isRecording ? Common.Colors.Melnotro_Orange : Common.Colors.Gray_100; } } }
        private bool m_isRecording = false;

        /// <summary>
        /// Mirrors the allowed state onto the record button's IsEnabled.
        /// </summary>
        public bool IsRecordingAllowed { get => m_isRecordingAllowed; set { if (SetProperty(ref m_isRecordingAllowed, value)) { m_recordingButton.IsEnabled = m_isRecordingAllowed; } } }
        private bool m_isRecordingAllowed = false;

        public bool IsSnapshotActive { get => m_isSnapshotActive; set { if (SetProperty(ref m_isSnapshotActive, value)) UpdateIsBusy(); } }
        private bool m_isSnapshotActive = false;

        public bool IsNoteActive { get => m_isNoteActive; set => SetProperty(ref m_isNoteActive, value); }
        private bool m_isNoteActive = false;

        public Visibility NoteTextVisibility { get => m_noteTextVisibility; set => SetProperty(ref m_noteTextVisibility, value); }
        private Visibility m_noteTextVisibility = Visibility.Collapsed;

        public bool IsTrashActive { get => m_isTrashActive; set => SetProperty(ref m_isTrashActive, value); }
        private bool m_isTrashActive = false;

        public bool IsPlayActive { get => m_isPlayActive; set => SetProperty(ref m_isPlayActive, value); }
        private bool m_isPlayActive = false;

        public bool IsRubberActive { get => m_isRubberActive; set => SetProperty(ref m_isRubberActive, value); }
        private bool m_isRubberActive = false;

        public bool ShowHandleAnnotationPopup { get => m_showHandleAnnotationPopup; set => SetProperty(ref m_showHandleAnnotationPopup, value); }
        private bool m_showHandleAnnotationPopup = false;

        public string DynamicStreamUrl { get => m_dynamicStreamUrl; set => SetProperty(ref m_dynamicStreamUrl, value); }
        private string m_dynamicStreamUrl;

        public int DynamicStreamUrlSelectionStart { get => m_dynamicStreamUrlSelectionStart; set => SetProperty(ref m_dynamicStreamUrlSelectionStart, value); }
        private int m_dynamicStreamUrlSelectionStart;

        public int DynamicStreamUrlSelectionLength { get => m_dynamicStreamUrlSelectionLength; set => SetProperty(ref m_dynamicStreamUrlSelectionLength, value); }
        private int m_dynamicStreamUrlSelectionLength;

        public bool ShowDynamicStreamUrlPopup { get => m_showDynamicStreamUrlPopup; set => SetProperty(ref m_showDynamicStreamUrlPopup, value); }
        private bool m_showDynamicStreamUrlPopup;

        public Color BrushColor { get => m_brushColor; set => SetProperty(ref m_brushColor, value); }
        private byte BrushAlpha { get; set; } = 255;
        private Color m_brushColor = Colors.Black;
        /// <summary>
        /// The size is rounded before it is scaled by the viewbox factors. A value of 7.6 becomes a
        /// stroke of 8 on screen.
        /// </summary>
        public double BrushSize { get => m_brushSize; set { SetProperty(ref m_brushSize, value); if (DefaultDrawingAttributes != null && m_inkCanvasViewbox != null) { var strokeSize = Math.Round(value); DefaultDrawingAttributes.Width = strokeSize / m_inkCanvasViewbox.GetScaleXFactor(); DefaultDrawingAttributes.Height = strokeSize / m_inkCanvasViewbox.GetScaleYFactor(); } } }
        private double m_brushSize = 10;

        /// <summary>
        /// Opacity is used directly as the alpha byte, so 255 is fully opaque. It is stored in
        /// BrushAlpha and applied to BrushColor and the drawing attributes once those exist.
        /// </summary>
        public double BrushOpacity
        {
            get => m_brushOpacity;
            set
            {
                SetProperty(ref m_brushOpacity, value);
                BrushAlpha = (byte)value;

                if (DefaultDrawingAttributes != null)
                {
                    BrushColor = Color.FromArgb(BrushAlpha, BrushColor.R, BrushColor.G, BrushColor.B);
                    DefaultDrawingAttributes.Color = BrushColor;
                }
            }
        }
        private double m_brushOpacity = 255;

        /// <summary>
        /// Rebuilds the eraser shape right away so that a size change takes effect while erasing.
        /// </summary>
        public double RubberSize { get => m_rubberSize; set { SetProperty(ref m_rubberSize, value); if (m_inkCanvas != null) { m_inkCanvas.EraserShape = CreateStylusShape(value); } } }
        private double m_rubberSize = 10;

        public bool IsLoading { get => m_isLoading; set => SetProperty(ref m_isLoading, value); }
        /// <summary>
        /// Starts true and is cleared by the first Playing event. UpdateIsBusy uses it so the
        /// player counts as idle before the first frame.
        /// </summary>
        private bool m_isLoading = true;

        public bool IsStream2 { get => m_isStream2; set => SetProperty(ref m_isStream2, value); }
        private bool m_isStream2 = false;

        /// <summary>
        /// Limits notes to 140 characters by cutting off the rest. NoteTextbox_KeyDown relies on
        /// the same maximum when it computes how long a subtitle stays on screen.
        /// </summary>
        public string NoteText
        {
            get => m_noteText;
            set
            {
                if (value.Length > 140)
                {
                    value = value.Substring(0, 140);
                }

                SetProperty(ref m_noteText, value);
            }
        }
        private string m_noteText = string.Empty;

        public bool IsNoteTextboxFocused { get => m_isNoteTextboxFocused; set => SetProperty(ref m_isNoteTextboxFocused, value); }
        private bool m_isNoteTextboxFocused = false;

        public bool IsUrlInputFieldFocused { get => m_isUrlInputFieldFocused; set => SetProperty(ref m_isUrlInputFieldFocused, value); }
        private bool m_isUrlInputFieldFocused = false;

        public BitmapSource SnapshotImage { get => m_snapshotImage; set => SetProperty(ref m_snapshotImage, value); }
        private BitmapSource m_snapshotImage = null;

        public Cursor DrawingCursor { get => m_drawingCursor; set => SetProperty(ref m_drawingCursor, value); }
        private Cursor m_drawingCursor = null;

        public DrawingAttributes DefaultDrawingAttributes { get => m_defaultDrawingAttributes; set => SetProperty(ref m_defaultDrawingAttributes, value); }
        private DrawingAttributes m_defaultDrawingAttributes = null;
        public InkCanvasEditingMode EditingMode { get => m_editingMode; set => SetProperty(ref m_editingMode, value); }
        private InkCanvasEditingMode m_editingMode = InkCanvasEditingMode.Ink;

        public ICommand SnapshotCommand => new DelegateCommand(TakeSnapshot);

        public ICommand NoteCommand => new DelegateCommand(TakeNote);

        public ICommand TrashCommand => new DelegateCommand(DeleteAnnotations);

        public ICommand ChooseColorCommand => new DelegateCommand<Color?>(ChooseColor);

        public ICommand PlayCommand => new DelegateCommand(Play);

        public ICommand BrushCommand => new DelegateCommand(ToggleClearDrawMode);

        public ICommand SaveSnapshotCommand => new DelegateCommand(SaveSnapshot);

        public ICommand DiscardDrawingCommand => new DelegateCommand(DiscardDrawing);

        public ICommand ContinueDrawingCommand => new DelegateCommand(ContinueDrawing);

        public ICommand UseDynamicStreamUrlCommand => new DelegateCommand(UseDynamicStreamUrl);

        public ICommand CloseViewCommand => new DelegateCommand<CommResults?>(CloseView);
        public ICommand NoteTextboxKeyDownCommand => new DelegateCommand<KeyEventArgs>(NoteTextbox_KeyDown);
        public ICommand InkCanvasViewboxSizeChangedCommand => new DelegateCommand<SizeChangedEventArgs>(InkCanvasViewbox_SizeChanged);
        public ICommand InkCanvasPreviewMouseDownCommand => new DelegateCommand<MouseButtonEventArgs>(InkCanvas_PreviewMouseDown);
        public ICommand InkCanvasPreviewMouseMoveCommand => new DelegateCommand<MouseEventArgs>(InkCanvas_PreviewMouseMove);
        public ICommand InkCanvasMouseEnterCommand => new DelegateCommand<MouseEventArgs>(InkCanvas_MouseEnter);
        public ICommand InkCanvasMouseLeaveCommand => new DelegateCommand<MouseEventArgs>(InkCanvas_MouseLeave);

        /// <summary>
        /// If strokes exist, the switch is postponed: the popup asks the user, and SaveSnapshot or
        /// DiscardDrawing call ToggleStream again after the strokes have been cleared. Otherwise it
        /// flips IsStream2 and restarts the player unless a switch is still waiting for its Playing
        /// event.
        /// </summary>
        private void ToggleStream()
        {
            if (HasDrawnStrokes())
            {
                m_toggleStreamWithActiveAnnotation = true;
                ShowHandleAnnotationPopup = true;
                return;
            }

            if (!m_isSwitchingStreams)
            {
                m_isSwitchingStreams = true;
                m_toggleStreamWithActiveAnnotation = false;
                IsStream2 = !IsStream2;
                StartPlayer(IsStream2);
            }
        }

        /// <summary>
        /// Starts or stops VLC recording into App.AppTmpPath. Stopping returns at once and hands
        /// the file work to a long-running task: it finds the file VLC wrote, moves it, and merges
        /// subtitles if notes were taken.
        /// </summary>
        private void ToggleRecord()
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(ToggleRecord)}";

            if (IsRecording)
            {
                m_logger.Info($"{locFunctionName}: Stop recording");
                // Cleared before stopping so that the file name comes only from the OnRecord event
                // raised for this stop. The task below falls back to a prefix search while it is
                // still empty.
                m_lastRecordFileName = string.Empty;

                if (!m_vlcControl.SourceProvider.MediaPlayer.Record(false))
                {
                    m_logger.Error($"{locFunctionName}: Failed to stop recording");
                    return;
                }
                IsRecording = false;

                if (NoteTextVisibility == Visibility.Visible)
                {
                    NoteTextVisibility = Visibility.Collapsed;
                    NoteText = string.Empty;
                }
                IsNoteActive = false;

                // The search retries every 100 ms for up to 1000 ms, because VLC may report or
                // finish the file a little later. The tuple carries whether the file was found,
                // whether the subtitle merge ran, and the time waited.
                Task.Factory.StartNew(() =>
                {
                    int elapsedTimeMs = 0;
                    FileInfo[] fileInfoArray;
                    var subtitlesAvailable = m_srtFileWithPath != null;

                    do
                    {
                        if (String.IsNullOrEmpty(m_lastRecordFileName))
                        {
                            // Try as fallback to find recording file by prefix
                            fileInfoArray = new DirectoryInfo(App.AppTmpPath).GetFiles("vlc-record-*.mp4", SearchOption.TopDirectoryOnly);
                        }
                        else
                        {
                            // Find recording file by full path
                            fileInfoArray = new DirectoryInfo(App.AppTmpPath).GetFiles(Path.GetFileName(m_lastRecordFileName), SearchOption.TopDirectoryOnly);
                        }

                        if (fileInfoArray.Length > 0)
                        {
                            // With subtitles, the raw recording is first renamed to
                            // "<name>_src.mp4" in the temp folder and the merged result goes to
                            // the storage folder. Without subtitles it is moved straight to
                            // "<name>.mp4" there.
                            var srcFilename = Path.Combine(Path.GetDirectoryName(fileInfoArray[0].FullName), $"{m_recordingFilenameWithoutExtension}_src.mp4");
                            var dstFilename = Path.Combine(GetStorageLocation(), $"{m_recordingFilenameWithoutExtension}.mp4");
                            var moveTargetPath = subtitlesAvailable ? srcFilename : dstFilename;
                            // Up to 20 move attempts 50 ms apart, about one second in total, cover
                            // the short time the file can still be locked after recording stops.
                            var retry = 20;
                            var moved = false;

                            do
                            {
                                try
                                {
                                    File.Move(fileInfoArray[0].FullName, moveTargetPath);
                                    m_logger.Info($"{locFunctionName}: {fileInfoArray[0].FullName} moved successfully to {moveTargetPath}");
                                    moved = true;
                                }
                                catch (Exception)
                                {
                                    retry--;
                                    Thread.Sleep(50);
                                }
                            } while (!moved && retry > 0);

                            if (retry == 0)
                            {
                                m_logger.Error($"{locFunctionName}: Failed to move {fileInfoArray[0].FullName} to {moveTargetPath} (Timeout)");
                            }

                            // The subtitle stream must be closed before the merge so that VLC can
                            // read the complete file.
                            if (subtitlesAvailable)
                            {
                                m_srtFileStream.Close();
                                m_srtFileStream = null;

                                MergeSubtitles(srcFilename, m_srtFileWithPath, dstFilename);

                                return new Tuple<bool, bool, int>(true, true, elapsedTimeMs);
                            }
                            else
                            {
                                return new Tuple<bool, bool, int>(true, false, elapsedTimeMs);
                            }
                        }

                        Thread.Sleep(100);
                        elapsedTimeMs += 100;

                    } while (elapsedTimeMs < 1000);

                    // No recording file was found. The subtitle state is dropped so the next
                    // recording starts a new file.
                    if (subtitlesAvailable)
                    {
                        m_srtFileStream?.Close();
                        m_srtFileStream = null;
                        m_srtFileWithPath = null;
                    }

                    return new Tuple<bool, bool, int>(false, false, elapsedTimeMs);

                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).ContinueWith(t =>
                {
                    // Item1 means the file was found and Item2 means the subtitle merge ran; they
                    // pick the log line and the toast.
                    if (t.Result.Item1)
                    {
                        if (t.Result.Item2)
                        {
                            m_logger.Info($"{locFunctionName}: Recording renamed after {t.Result.Item3}ms and subtitles merged");
                            NotificationManager.ShowAsync(new NotificationContent
                            {
                                Message = Properties.Resources.notification_transcoding_finished,
                                Type = NotificationType.Success
                            }, "MainWindowToastArea");
                        }
                        else
                        {
                            m_logger.Info($"{locFunctionName}: Recording renamed after {t.Result.Item3}ms");
                            NotificationManager.ShowAsync(new NotificationContent
                            {
                                Message = Properties.Resources.capture_recording_finished,
                                Type = NotificationType.Success
                            }, "MainWindowToastArea");
                        }
                    }
                    else
                    {
                        m_logger.Error($"{locFunctionName}: Failed to find recording file '{Path.GetFileName(m_lastRecordFileName)}' for renaming for {t.Result.Item3}ms");
                    }

                    // Ends the busy state from the start of recording. If a close is pending, it
                    // is tried again on the UI thread.
                    m_recordingFinished = true;
                    UpdateIsBusy();

                    if (m_waitingForCompletion)
                    {
                        Application.Current?.Dispatcher.Invoke(CloseMainWindow);
                    }
                });
            }
            else
            {
                m_logger.Info($"{locFunctionName}: Start recording");

                // Record(true) returns false if VLC refused, and then no state changes.
                if (!m_vlcControl.SourceProvider.MediaPlayer.Record(true, App.AppTmpPath))
                {
                    m_logger.Error($"{locFunctionName}: Failed to start recording");
                    return;
                }

                IsRecording = true;
                m_recordingFinished = false;
                // Notes are offered only while not annotating, because annotation mode turns the
                // note button off.
                if (!IsAnnotationActive)
                {
                    IsNoteActive = true;
                }

                m_recordingFilenameWithoutExtension = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_recording";

                // Both times are reset so that the first OnRecord event of this recording sets the
                // start point again and no old note time is carried over.
                m_playbackTimeStartRecording = 0;
                m_playbackTimeNoteStartTime = 0;

                NotificationManager.ShowAsync(new NotificationContent
                {
                    Message = Properties.Resources.capture_recording_started,
                    Type = NotificationType.Success
                }, "MainWindowToastArea");
            }
        }

        /// <summary>
        /// Only asks VLC to write the frame. The merge with the ink canvas and the saving happen in
        /// MediaPlayer_SnapshotTaken. IsSnapshotActive stays false until that finishes, and it is
        /// set back to true at once on failure so the button works again.
        /// </summary>
        private void TakeSnapshot()
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(TakeSnapshot)}";
            var file = new FileInfo(Path.Combine(App.AppTmpPath, m_vlcTempFilename));

            m_snapshotForAnnotation = false;
            IsSnapshotActive = false;
            if (m_vlcControl == null || !m_vlcControl.SourceProvider.MediaPlayer.TakeSnapshot(file))
            {
                IsSnapshotActive = true;
                NotificationManager.ShowAsync(new NotificationContent { Message = Resources.capture_snapshot_could_not_be_saved, Type = NotificationType.Error }, "MainWindowToastArea");
                m_logger.Error($"{locFunctionName}: Failed to take a snapshot ({file})");
            }
        }

        /// <summary>
        /// Opening the note box records the current playback position. It uses player time in
        /// milliseconds for RTSP and wall-clock ticks otherwise, matching the start time from
        /// MediaPlayer_OnRecord. Closing it throws away the typed text.
        /// </summary>
        private void TakeNote()
        {
            if (NoteTextVisibility == Visibility.Collapsed)
            {
                NoteTextVisibility = Visibility.Visible;
                IsNoteTextboxFocused = true;

                if (Device.RTSPEnabled)
                {
                    m_playbackTimeNoteStartTime = m_vlcControl.SourceProvider.MediaPlayer.Time;
                }
                else
                {
                    m_playbackTimeNoteStartTime = DateTime.Now.Ticks;
                }
            }
            else
            {
                NoteTextVisibility = Visibility.Collapsed;
                NoteText = string.Empty;
            }
        }

        /// <summary>
        /// Leaves eraser mode first so that the canvas is back in ink mode once the strokes are
        /// gone.
        /// </summary>
        private void DeleteAnnotations()
        {
            if (IsRubberActive)
            {
                ToggleClearDrawMode();
            }

            m_inkCanvas?.Strokes.Clear();
            IsTrashActive = false;
        }

        /// <summary>
        /// Keeps the current opacity as alpha on the drawing attributes. BrushColor itself gets the
        /// chosen colour with the alpha it came with.
        /// </summary>
        private void ChooseColor(Color? color)
        {
            BrushColor = color.Value;
            BrushAlpha = (byte)BrushOpacity;
            var col = color.Value;
            DefaultDrawingAttributes.Color = Color.FromArgb(BrushAlpha, col.R, col.G, col.B);
        }

        /// <summary>
        /// Returns from the frozen annotation frame to the live stream. If strokes exist, the popup
        /// asks first and the Play resume action finishes this later. Otherwise it clears the
        /// strokes, leaves annotation mode, re-enables notes while recording and removes the frozen
        /// frame.
        /// </summary>
        private void Play()
        {
            if (HasDrawnStrokes())
            {
                ShowHandleAnnotationPopup = true;
                m_resumeAction = SelectedAction.Play;
                return;
            }

            if (IsRubberActive)
            {
                ToggleClearDrawMode();
            }

            m_inkCanvas?.Strokes.Clear();
            IsAnnotationActive = false;
            IsPlayActive = false;
            IsTrashActive = false;
            if (IsRecording)
            {
                IsNoteActive = true;
            }

            SnapshotImage = null;
        }

        /// <summary>
        /// Switches between ink and erase-by-point. Eraser mode is not entered when the canvas has
        /// no strokes. Leaving it restores the brush size scaled by the viewbox, just as in
        /// OnNavigatedTo.
        /// </summary>
        private void ToggleClearDrawMode()
        {
            if (IsRubberActive)
            {
                IsRubberActive = false;
                EditingMode = InkCanvasEditingMode.Ink;
                DefaultDrawingAttributes.Width = BrushSize / (m_inkCanvasViewbox != null ? m_inkCanvasViewbox.GetScaleXFactor() : 1.0);
                DefaultDrawingAttributes.Height = BrushSize / (m_inkCanvasViewbox != null ? m_inkCanvasViewbox.GetScaleYFactor() : 1.0);
            }
            else
            {
                if (m_inkCanvas != null && m_inkCanvas.Strokes.Count == 0)
                {
                    return;
                }

                IsRubberActive = true;
                EditingMode = InkCanvasEditingMode.EraseByPoint;

                if (m_inkCanvas != null)
                {
                    m_inkCanvas.EraserShape = CreateStylusShape(RubberSize);
                }
            }
        }

        /// <summary>
        /// Taken when the user chooses to keep the drawing: it requests a snapshot and then runs
        /// the deferred action, which is either a stream switch or the remembered resume action.
        /// </summary>
        private void SaveSnapshot()
        {
            TakeSnapshot();
            ShowHandleAnnotationPopup = false;

            // The strokes are cleared only after the snapshot has rendered the ink canvas.
            Action exitAction = () =>
            {
                if (m_toggleStreamWithActiveAnnotation)
                {
                    m_toggleStreamWithActiveAnnotation = false;
                    DeleteAnnotations();
                    Play();
                    ToggleStream();
                    return;
                }

                ExecuteExitAction();
            };

            // IsSnapshotActive is already true here only if TakeSnapshot failed at once, so no
            // SnapshotTaken event will follow and the action must run now. Otherwise
            // MediaPlayer_SnapshotTaken runs it after the ink has been rendered.
            if (IsSnapshotActive)
            {
                exitAction();
            }
            else
            {
                m_pendingSnapshotExitAction = exitAction;
            }
        }

        /// <summary>
        /// Drops the strokes without saving, then finishes either the postponed stream switch or
        /// the remembered resume action.
        /// </summary>
        private void DiscardDrawing()
        {
            DeleteAnnotations();
            ShowHandleAnnotationPopup = false;

            // Play resets the annotation state before ToggleStream runs, and the strokes are
            // already cleared, so ToggleStream does not show the popup again.
            if (m_toggleStreamWithActiveAnnotation)
            {
                Play();
                m_toggleStreamWithActiveAnnotation = false;
                ToggleStream();
                return;
            }

            ExecuteExitAction();
        }

        /// <summary>
        /// Closing the popup this way also cancels a pending app close, because
        /// m_waitingForCompletion is cleared.
        /// </summary>
        private void ContinueDrawing()
        {
            ShowHandleAnnotationPopup = false;
            m_toggleStreamWithActiveAnnotation = false;
            m_waitingForCompletion = false;
        }

        private void UseDynamicStreamUrl()
        {
            if (DynamicStreamUrl == null || DynamicStreamUrl.Length <= 0 || (!DynamicStreamUrl.StartsWith("rtsp://") && !DynamicStreamUrl.StartsWith("http://") && !DynamicStreamUrl.StartsWith("https://")))
            {
                OpenDynamicStreamUrlPopupDispatched();
                if (!IsUrlInputFieldFocused)
                {
                    IsUrlInputFieldFocused = true;
                }
                return;
            }

            ShowDynamicStreamUrlPopup = false;
            // The stream-2 marker in the URL sets IsStream2, so that StartPlayer rewrites later
            // toggles from the right starting state.
            if (DynamicStreamUrl != null && DynamicStreamUrl.Length > 0)
            {
                if (DynamicStreamUrl.StartsWith("rtsp://"))
                {
                    IsStream2 = DynamicStreamUrl.Contains(":555/stream");
                }
                else if (DynamicStreamUrl.StartsWith("http://") || DynamicStreamUrl.StartsWith("https://"))
                {
                    IsStream2 = DynamicStreamUrl.Contains("/stream/stream2-");
                }
            }

            var url = DynamicStreamUrl;
            // Stop and Play run off the UI thread. m_streamURL is updated only after Play has been
            // called.
            Task.Run(() =>
            {
                m_vlcControl.SourceProvider.MediaPlayer.Stop();
                m_vlcControl.SourceProvider.MediaPlayer.Play(url);
                m_streamURL = url;
            });
        }

        /// <summary>
        /// Back is remembered before the stroke check, so ExecuteExitAction can go back after the
        /// popup is answered.
        /// </summary>
        private void CloseClicked()
        {
            m_resumeAction = SelectedAction.Back;

            if (HasDrawnStrokes())
            {
                ShowHandleAnnotationPopup = true;
                return;
            }

            ExecuteExitAction();
        }

        /// <summary>
        /// Stops polling (which may suspend the player) before running the base close command, and
        /// only if that command can execute.
        /// </summary>
        private void CloseView(CommResults? commResult)
        {
            if (CloseCommand.CanExecute(commResult))
            {
                StopPolling();
                CloseCommand.Execute(commResult);
            }
        }

        /// <summary>
        /// Polling applies only to the device type checked here. SystemResumed first restores a
        /// player that a suspend had disposed, then polling starts.
        /// </summary>
        private void StartPolling()
        {
            if (Device.IsMelnotro)
            {
                SystemResumed(Device);
                m_polling?.Start();
            }
        }

        /// <summary>
        /// Restores playback after a suspend: recreates the player, plays the saved URL and asks
        /// the device whether it is still streaming. An error or a stopped stream is handled like
        /// the end of the stream (message box and Back). A recording that was running is started
        /// again as a new recording.
        /// </summary>
        private void SystemResumed(Models.Device device)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(SystemResumed)}";

            if (m_wasMediaPlayerActive)
            {
                CreateMediaPlayer();
                m_vlcControl.SourceProvider.MediaPlayer.Play(m_streamURL);
                m_wasMediaPlayerActive = false;

                var commandResult = device.Commands.GetStreamingMode(device, out bool isStreaming);
                if (commandResult != CommResults.OK)
                {
                    m_logger.Error($"{locFunctionName}: Failed to get streaming mode (Error: {Communicator.GetError(commandResult)})");
                    MediaPlayer_EndReached(this, new Vlc.DotNet.Core.VlcMediaPlayerEndReachedEventArgs());

                    return;
                }
                else if (!isStreaming)
                {
                    m_logger.Error($"{locFunctionName}: Stream stopped");
                    MediaPlayer_EndReached(this, new Vlc.DotNet.Core.VlcMediaPlayerEndReachedEventArgs());

                    return;
                }

                if (m_wasRecordingActive)
                {
                    ToggleRecord();
                    m_wasRecordingActive = false;
                }
            }
        }

        /// <summary>
        /// A suspend runs only while polling is enabled, so calling this again after polling has
        /// stopped only calls Stop.
        /// </summary>
        private void StopPolling()
        {
            if (m_polling != null)
            {
                if (m_polling.IsEnabled)
                {
                    SystemSuspended();
                }
                m_polling.Stop();
            }
        }

        /// <summary>
        /// Before the control is disposed, a running recording is stopped and remembered, and any
        /// drawing is saved as a snapshot and cleared, so no annotation is lost.
        /// </summary>
        private void SystemSuspended()
        {
            if (m_vlcControl.SourceProvider.MediaPlayer.IsPlaying())
            {
                if (IsRecording)
                {
                    ToggleRecord();
                    m_wasRecordingActive = true;
                }

                if (HasDrawnStrokes())
                {
                    TakeSnapshot();
                    DeleteAnnotations();
                    Play();
                }

                m_vlcControl.Dispose();
                m_wasMediaPlayerActive = true;
            }
        }

        /// <summary>
        /// Called by polling. The device answer decides whether recording is allowed. If the query
        /// fails, recording is disabled and the page goes back unless the user is annotating. In
        /// both cases a recording that is no longer allowed is stopped on the UI thread.
        /// </summary>
        private void UpdateAppRecordingState()
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(UpdateAppRecordingState)}";
            bool isRecordingActive = false;

            if (Device == null)
                return;

            CommResults commResult = Device.Commands.GetAppRecording(Device, ref isRecordingActive);
            if (commResult == CommResults.OK)
            {
                IsRecordingAllowed = isRecordingActive;
            }
            else
            {
                m_logger.Error($"{locFunctionName}: Failed to get app recording state (Error: {Communicator.GetError(commResult)})");
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    IsRecordingAllowed = false;

                    if (!IsAnnotationActive)
                    {
                        Back();
                    }
                });
            }
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!IsRecordingAllowed)
                {
                    if (IsRecording)
                    {
                        ToggleRecord();
                    }
                }
            });
        }

        /// <summary>
        /// Leaves the page cleanly: it stops recording, clears annotations and resets the busy flag
        /// before the base close command, so the close-app service does not count this page as busy
        /// any more.
        /// </summary>
        private void Back()
        {
            if (IsRecording)
            {
                ToggleRecord();
            }
            DeleteAnnotations();
            Play();

            m_closeAppService.IsAppBusy = false;
            m_wasRecordingActive = false;
            if (CloseCommand.CanExecute(null))
            {
                CloseCommand.Execute(null);
            }
        }

        /// <summary>
        /// Loads libVLC from the "vlc" folder under the application base. The options turn off
        /// snapshot preview, on-screen text and title display and set 1000 ms of network caching.
        /// Each handler added here is removed in CloseHandlers.
        /// </summary>
        private void CreateMediaPlayer()
        {
            if (m_vlcControl == null)
                return;

            var vlcLibDirectory = new DirectoryInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "vlc"));
            var vlcMediaPlayerOptions = new[]
            {
                "--no-snapshot-preview",
                "--no-osd",
                "--no-video-title-show",
                "--network-caching=1000"
            };

            m_vlcControl.SourceProvider.CreatePlayer(vlcLibDirectory, vlcMediaPlayerOptions);
            m_vlcControl.SourceProvider.MediaPlayer.OnRecord += MediaPlayer_OnRecord;
            m_vlcControl.SourceProvider.MediaPlayer.Playing += MediaPlayer_Playing;
            m_vlcControl.SourceProvider.MediaPlayer.EndReached += MediaPlayer_EndReached;
            m_vlcControl.SourceProvider.MediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
            m_vlcControl.SourceProvider.MediaPlayer.SnapshotTaken += MediaPlayer_SnapshotTaken;

            if (LoggingSettings.Default.LogStreamCapturePlayback)
            {
                m_vlcControl.SourceProvider.MediaPlayer.Log += MediaPlayer_Log;
            }
        }

        /// <summary>
        /// Builds the URL for stream 1 or 2 and plays it. A user-supplied dynamic URL is rewritten
        /// between its two forms. Otherwise the URL is made from the device address, with the
        /// scheme chosen by RTSP first, then SSL, then plain HTTP.
        /// </summary>
        private void StartPlayer(bool isStream2 = false)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(StartPlayer)}(Stream{(isStream2 ? "2" : "1")})";

            if (DynamicStreamUrl != null && DynamicStreamUrl.Length > 0)
            {
                if (DynamicStreamUrl.StartsWith("rtsp://"))
                {
                    if (isStream2)
                    {
                        DynamicStreamUrl = DynamicStreamUrl.Replace("/stream", ":555/stream");
                    }
                    else
                    {
                        DynamicStreamUrl = DynamicStreamUrl.Replace(":555/stream", "/stream");
                    }
                }
                else if (DynamicStreamUrl.StartsWith("http://") || DynamicStreamUrl.StartsWith("https://"))
                {
                    if (isStream2)
                    {
                        DynamicStreamUrl = DynamicStreamUrl.Replace("/stream/stream", "/stream/stream2-");
                    }
                    else
                    {
                        DynamicStreamUrl = DynamicStreamUrl.Replace("/stream/stream2-", "/stream/stream");
                    }
                }
                m_streamURL = DynamicStreamUrl;
            }
            else
            {
                string urlPrefix = Device.RTSPEnabled ? "rtsp://" : Device.UseSSL ? "https://" : "http://";
                if (isStream2)
                {
                    m_streamURL = $"{urlPrefix}{Device.Address}{(Device.RTSPEnabled ? ":555/stream" : "/stream/stream2.sdp")}";
                }
                else
                {
                    m_streamURL = $"{urlPrefix}{Device.Address}{(Device.RTSPEnabled ? "/stream" : "/stream/stream.sdp")}";
                }
            }
            m_logger.Info($"{locFunctionName}: Starting stream playback url '{m_streamURL}'");

            try
            {
                // Playback starts on a worker thread so that stopping the old stream does not
                // block the UI. The button colours are updated at once and mark the requested
                // stream as active.
                Task.Run(() =>
                {
                    if (m_vlcControl.SourceProvider.MediaPlayer.IsPlaying())
                    {
                        m_vlcControl.SourceProvider.MediaPlayer.Stop();
                    }

                    m_vlcControl.SourceProvider.MediaPlayer.Play(m_streamURL);
                });

                m_stream1Button.Background = isStream2 ? Common.Colors.Gray_600 : Common.Colors.Melnotro_Orange;
                m_stream2Button.Background = !isStream2 ? Common.Colors.Gray_600 : Common.Colors.Melnotro_Orange;
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{locFunctionName}: Failed to start play url: '{m_streamURL}'");
            }
        }

        /// <summary>
        /// Raised by VLC around recording. The first call after a start fixes the recording start
        /// time one second later than now, in the same unit TakeNote uses. A call with a file name
        /// reports the finished file that ToggleRecord's stop task searches for.
        /// </summary>
        private void MediaPlayer_OnRecord(object sender, Vlc.DotNet.Core.VlcMediaPlayerRecordEventArgs e)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(MediaPlayer_OnRecord)}";

            m_logger.Info($"{locFunctionName}: Was called ({e.Record})");

            if (m_playbackTimeStartRecording == 0)
            {
                if (Device.RTSPEnabled)
                {
                    m_playbackTimeStartRecording = m_vlcControl.SourceProvider.MediaPlayer.Time + 1000;
                }
                else
                {
                    m_playbackTimeStartRecording = DateTime.Now.Ticks + TimeSpan.FromMilliseconds(1000).Ticks; // add 1 second
                }
            }

            if (e.FileName != null)
            {
                m_logger.Info($"{locFunctionName}: Recording stopped at path " + e.FileName + " ");
                m_lastRecordFileName = e.FileName;
            }
        }

        /// <summary>
        /// The first frame of a stream ends the loading state, enables snapshots and releases the
        /// stream-switch guard.
        /// </summary>
        private void MediaPlayer_Playing(object sender, Vlc.DotNet.Core.VlcMediaPlayerPlayingEventArgs e)
        {
            m_isSwitchingStreams = false;
            IsLoading = false;
            IsSnapshotActive = true;
        }

        /// <summary>
        /// Tells the user the stream stopped, then leaves the page on the UI thread. SystemResumed
        /// also calls this when the device stopped streaming.
        /// </summary>
        private void MediaPlayer_EndReached(object sender, Vlc.DotNet.Core.VlcMediaPlayerEndReachedEventArgs e)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(MediaPlayer_EndReached)}";

            m_logger.Info($"{locFunctionName}: Stream has ended");
            m_dialogService.ShowMsgBox(MessageBoxType.Info, null, Resources.streaming_stopped);

            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                Back();
            }));
        }
        private void MediaPlayer_EncounteredError(object sender, Vlc.DotNet.Core.VlcMediaPlayerEncounteredErrorEventArgs e)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(MediaPlayer_EncounteredError)}";

            m_logger.Error($"{locFunctionName}: *** Encountered Error VLC stream");

            // activate of the dialog work with the dispatcher object if the function are called from another Thread
            OpenDynamicStreamUrlPopupDispatched();
        }

        /// <summary>
        /// Two kinds of snapshots arrive here. A frozen frame for annotation is loaded into
        /// SnapshotImage and its file is deleted; OnLoad caching reads the whole file first so the
        /// delete can succeed. A normal snapshot renders the ink canvas to a temp PNG, runs any
        /// pending exit action, and then merges and saves both images.
        /// </summary>
        private void MediaPlayer_SnapshotTaken(object sender, Vlc.DotNet.Core.VlcMediaPlayerSnapshotTakenEventArgs e)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(MediaPlayer_SnapshotTaken)}";

            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (m_snapshotForAnnotation)
                {
                    var file = Path.Combine(App.AppContentPath, $"{m_tempSnapshotFileIndex}.png");
                    m_tempSnapshotFileIndex++;

                    var snapshotImage = new BitmapImage();
                    snapshotImage.BeginInit();
                    snapshotImage.CacheOption = BitmapCacheOption.OnLoad;
                    snapshotImage.UriSource = new Uri(file);
                    snapshotImage.EndInit();
                    SnapshotImage = snapshotImage;

                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Error(ex, $"{locFunctionName}: Failed to delete temporary snapshot file '{file}'");
                    }
                }
                else
                {
                    // Get Screenshot from InkCanvas
                    var inkCanvasBounds = new Rect(m_inkCanvasViewbox.RenderSize);
                    // The viewbox is rendered at its current render size and 96 DPI, so the
                    // annotation PNG has the same pixel size as the area later used for the merge.
                    DrawingVisual dv = new DrawingVisual();
                    using (DrawingContext dc = dv.RenderOpen())
                    {
                        dc.DrawRectangle(new VisualBrush(m_inkCanvas), null, inkCanvasBounds);
                    }
                    var width = (int)inkCanvasBounds.Width;
                    var height = (int)inkCanvasBounds.Height;
                    var snapshotInkCanvas = new RenderTargetBitmap(width, height, 96d, 96d, PixelFormats.Default);
                    snapshotInkCanvas.Render(dv);

                    // Save the screenshot as a png
                    var pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(snapshotInkCanvas));
                    using (var streamFile = File.Open(Path.Combine(App.AppTmpPath, m_tempAnnotationFilename), FileMode.OpenOrCreate))
                    {
                        pngEncoder.Save(streamFile);
                    }

                    // The field is cleared before the call so the action runs only once, even if
                    // it starts another snapshot.
                    var pendingExitAction = m_pendingSnapshotExitAction;
                    m_pendingSnapshotExitAction = null;
                    pendingExitAction?.Invoke();
                }
            });

            // Reads the flag after the dispatcher call. The merge runs as a separate dispatcher
            // call once the annotation PNG has been written.
            if (!m_snapshotForAnnotation)
            {
                Application.Current?.Dispatcher.Invoke(FetchSnapshotBitmapsAndSaveSnapshot);
            }
        }

        /// <summary>
        /// Forwards VLC messages to the debug log only at or above the configured level. The name
        /// of the level is padded to seven characters to keep the columns aligned.
        /// </summary>
        private void MediaPlayer_Log(object sender, Vlc.DotNet.Core.VlcMediaPlayerLogEventArgs e)
        {
            if ((int)e.Level >= LoggingSettings.Default.LogStreamCaptureLevel)
            {
                var level = Enum.GetName(typeof(Vlc.DotNet.Core.Interops.Signatures.VlcLogLevel), e.Level).ToUpper();
                m_logger.Debug($"Playback [{level,7}]: {e.Message.Trim()}");
            }
        }

        /// <summary>
        /// Runs on the stop-recording task and blocks it until the transcode ends. A separate VLC
        /// player plays the source with the subtitle file and writes an H.264 file to outputFile
        /// with the subtitles overlaid. The UI objects are created on the dispatcher because they
        /// belong to the UI thread.
        /// </summary>
        private void MergeSubtitles(string videoFile, string subtitleFile, string outputFile)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(MergeSubtitles)}";

            if (m_mergingPlayerControl == null || m_mergeProgressDlg == null)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    m_mergingPlayerControl = new Vlc.DotNet.Wpf.VlcControl();
                    m_mergeProgressDlg = new Progress(Application.Current.MainWindow);
                });
            }

            var vlcLibDirectory = new DirectoryInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "vlc"));
            var vlcMediaPlayerOptions = new[]
            {
                $"--sub-file={subtitleFile}"
            };

            m_mergingPlayerControl.SourceProvider.CreatePlayer(vlcLibDirectory, vlcMediaPlayerOptions);
            m_mergingPlayerControl.SourceProvider.MediaPlayer.Playing += MergingMediaPlayer_Playing;
            m_mergingPlayerControl.SourceProvider.MediaPlayer.TimeChanged += MergingMediaPlayer_TimeChanged;
            if (LoggingSettings.Default.LogStreamCaptureMerging)
            {
                m_mergingPlayerControl.SourceProvider.MediaPlayer.Log += MergingMediaPlayer_Log;
            }

            var vlcMediaOptions = new[]
            {
                ":sout=#transcode{vcodec=h264,venc=x264{preset=ultrafast,profile=baseline},soverlay}:file{dst='" + outputFile + "'}"
            };

            m_logger.Info($"{locFunctionName}: Starting subtitle merge");
            m_mergingPlayerControl.SourceProvider.MediaPlayer.Play($"file:///{videoFile}", vlcMediaOptions);

            // Checks the player state every 100 ms. Only Ended counts as success; Error ends the
            // wait as a failure.
            while (m_mergingPlayerControl.SourceProvider.MediaPlayer.State != Vlc.DotNet.Core.Interops.Signatures.MediaStates.Ended &&
                    m_mergingPlayerControl.SourceProvider.MediaPlayer.State != Vlc.DotNet.Core.Interops.Signatures.MediaStates.Error)
            {
                Thread.Sleep(100);
            }

            MergeResult mergeResult;
            if (m_mergingPlayerControl.SourceProvider.MediaPlayer.State == Vlc.DotNet.Core.Interops.Signatures.MediaStates.Ended)
            {
                m_logger.Info($"{locFunctionName}: Subtitle merge finished successfully");
                mergeResult = MergeResult.Success;
            }
            else
            {
                m_logger.Error($"{locFunctionName}: Subtitle merge finished with an error");
                mergeResult = MergeResult.Failed;
            }

            // The handlers are removed before Dispose so that no progress updates reach the dialog
            // after it is hidden.
            if (LoggingSettings.Default.LogStreamCaptureMerging)
            {
                m_mergingPlayerControl.SourceProvider.MediaPlayer.Log -= MergingMediaPlayer_Log;
            }
            m_mergingPlayerControl.SourceProvider.MediaPlayer.TimeChanged -= MergingMediaPlayer_TimeChanged;
            m_mergingPlayerControl.SourceProvider.MediaPlayer.Playing -= MergingMediaPlayer_Playing;
            m_mergingPlayerControl.Dispose();
            m_mergingPlayerControl = null;

            Application.Current?.Dispatcher.Invoke(() =>
            {
                m_mergeProgressDlg.Hide();
                m_mergeProgressDlg = null;
            });

            // The source video and subtitle file are deleted only after a successful merge. After
            // a failure they stay in the temp folder.
            if (mergeResult == MergeResult.Success)
            {
                try
                {
                    m_logger.Info($"{locFunctionName}: Delete source files after merging subtitles");
                    File.Delete(subtitleFile);
                    File.Delete(videoFile);
                }
                catch (Exception ex)
                {
                    m_logger.Error(ex, $"{locFunctionName}: Failed to delete source files after merging subtitles");
                }
            }

            m_srtFileWithPath = null;
        }

        /// <summary>
        /// Once playback starts, the progress bar maximum is set to the media duration in
        /// milliseconds; TimeChanged then moves the value in the same unit.
        /// </summary>
        private void MergingMediaPlayer_Playing(object sender, Vlc.DotNet.Core.VlcMediaPlayerPlayingEventArgs e)
        {
            var locVideoDuration = m_mergingPlayerControl.SourceProvider.MediaPlayer.GetMedia().Duration;

            Application.Current?.Dispatcher.Invoke(() =>
            {
                m_mergeProgressDlg.Progressbar.Maximum = locVideoDuration.TotalMilliseconds;
                m_mergeProgressDlg.Progressbar.Value = 0;
                m_mergeProgressDlg.Show();
            });
        }

        private void MergingMediaPlayer_TimeChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerTimeChangedEventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                return m_mergeProgressDlg.Progressbar.Value = e.NewTime;
            });
        }

        private void MergingMediaPlayer_Log(object sender, Vlc.DotNet.Core.VlcMediaPlayerLogEventArgs e)
        {
            if ((int)e.Level >= LoggingSettings.Default.LogStreamCaptureLevel)
            {
                var level = Enum.GetName(typeof(Vlc.DotNet.Core.Interops.Signatures.VlcLogLevel), e.Level).ToUpper();
                m_logger.Debug($"Merging [{level,7}]: {e.Message.Trim()}");
            }
        }

        public void InkCanvas_PreviewMouseMove(MouseEventArgs e)
        {
            DontDrawOutsideOfInkCanvasHandler(e);
        }

        private void InkCanvas_PreviewMouseDown(MouseButtonEventArgs e)
        {
            ActivateAnnotationMode();
            DontDrawOutsideOfInkCanvasHandler(e);
        }

        /// <summary>
        /// Swallows mouse input closer than half the stroke width to any canvas edge, so no stroke
        /// pokes past the border. For example, with width 10 and a canvas 800 wide, X = 797 is past
        /// the limit of 795 and is blocked. The same half width is used for the Y limits.
        /// </summary>
        private void DontDrawOutsideOfInkCanvasHandler(MouseEventArgs e)
        {
            var halfStroke = DefaultDrawingAttributes.Width / 2;
            var pos = e.GetPosition(m_inkCanvas);

            if (
                pos.X < halfStroke ||
                pos.X > m_inkCanvas.ActualWidth - halfStroke ||
                pos.Y < halfStroke ||
                pos.Y > m_inkCanvas.ActualHeight - halfStroke
            )
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter saves a non-empty note as one SRT entry, and Escape discards it; both close the
        /// box. The time on screen is 2 s plus up to 6 s by length: 70 characters give 2 +
        /// (int)(0.5 × 6) = 5 s, and 140 give 8 s.
        /// </summary>
        private void NoteTextbox_KeyDown(KeyEventArgs e)
        {
            var locFunctionName = $"{nameof(StreamPlayerViewModel)}.{nameof(NoteTextbox_KeyDown)}";

            if (e.Key == Key.Enter)
            {
                if (NoteText.Length > 0)
                {
                    var secDuration = 2 + (int)((NoteText.Length / 140d) * 6d);
                    // RTSP times are player milliseconds and are turned into ticks. Other times
                    // are already ticks. For example, a note opened at 15000 ms with the recording
                    // start at 6000 ms begins at 00:00:09,000.
                    var startTimeSpan = Device.RTSPEnabled
                        ? TimeSpan.FromTicks(TimeSpan.TicksPerMillisecond * (m_playbackTimeNoteStartTime - m_playbackTimeStartRecording))
                        : TimeSpan.FromTicks(m_playbackTimeNoteStartTime - m_playbackTimeStartRecording);
                    var endTimeSpan = startTimeSpan + new TimeSpan(0, 0, secDuration);
                    var srtEntry = string.Format("{0}" + Environment.NewLine + startTimeSpan.ToString(@"hh\:mm\:ss\,fff") + " --> " + endTimeSpan.ToString(@"hh\:mm\:ss\,fff") + Environment.NewLine + NoteText.Trim() + Environment.NewLine + Environment.NewLine, m_subtitleIndex);
                    // Encoded as UTF-8 text for the subtitle file.
                    var encodedText = new UTF8Encoding(true).GetBytes(srtEntry);

                    // The subtitle file is created on the first note of a recording, next to the
                    // recording in the temp folder. Later notes of the same recording append to
                    // the same stream.
                    if (m_srtFileStream == null)
                    {
                        var srtFileWithPath = Path.Combine(App.AppTmpPath, m_recordingFilenameWithoutExtension + "_src.srt");
                        // If a file of that name already exists, a numbered name is used instead,
                        // so a stream is always opened.
                        int srtIndex = 1;
                        while (File.Exists(srtFileWithPath))
                        {
                            srtFileWithPath = Path.Combine(App.AppTmpPath, $"{m_recordingFilenameWithoutExtension}_src_({srtIndex}).srt");
                            srtIndex++;
                        }
                        if (!File.Exists(srtFileWithPath))
                        {
                            m_srtFileStream = File.Create(srtFileWithPath);
                            m_srtFileWithPath = srtFileWithPath;
                            m_subtitleIndex = 0;
                        }
                    }
                    // Writing makes the stream length non-zero, so UpdateIsBusy counts the app as
                    // busy from the next update on.
                    m_srtFileStream.Write(encodedText, 0, encodedText.Length);

                    m_logger.Info($"{locFunctionName}: Subtitle '{NoteText}' (Index: {m_subtitleIndex}, Start: {startTimeSpan.ToString(@"hh\:mm\:ss\,fff")}, End: {endTimeSpan.ToString(@"hh\:mm\:ss\,fff")})");
                    m_subtitleIndex++;
                }

                NoteTextVisibility = Visibility.Collapsed;
                NoteText = string.Empty;
            }
            else if (e.Key == Key.Escape)
            {
                NoteTextVisibility = Visibility.Collapsed;
                NoteText = string.Empty;
            }
        }

        private bool HasDrawnStrokes()
        {
            return m_inkCanvas != null && m_inkCanvas.Strokes.Count > 0;
        }

        /// <summary>
        /// Called on app close. Unsaved strokes open the popup with Close as the resume action; an
        /// annotation without strokes simply ends. A running recording is marked unfinished and
        /// busy before it is stopped, so the window stays open until the stop task calls
        /// CloseMainWindow.
        /// </summary>
        public void FinishAnnotationAndRecordingOnCloseApp()
        {
            if (IsAnnotationActive)
            {
                if (HasDrawnStrokes())
                {
                    ShowHandleAnnotationPopup = true;
                    m_resumeAction = SelectedAction.Close;
                }
                else
                {
                    IsAnnotationActive = false;
                }
            }

            if (IsRecording)
            {
                m_recordingFinished = false;
                UpdateIsBusy();
                ToggleRecord();
            }
        }
        #endregion

        #region View events

        /// <summary>
        /// The cursor is a circle of the current tool size: white for the eraser, which also
        /// refreshes the eraser shape, and the brush colour for ink.
        /// </summary>
        public void InkCanvas_MouseEnter(MouseEventArgs e)
        {
            if (IsRubberActive)
            {
                DrawingCursor = CreateCursor(RubberSize / 2, RubberSize / 2, 128, 128, new SolidColorBrush(Colors.White));
                m_inkCanvas.EraserShape = CreateStylusShape(RubberSize);
            }
            else
            {
                DrawingCursor = CreateCursor(BrushSize / 2, BrushSize / 2, 128, 128, new SolidColorBrush(BrushColor));
            }
        }

        public void InkCanvas_MouseLeave(MouseEventArgs e)
        {
            DrawingCursor = null;
        }

        /// <summary>
        /// The viewbox scale has changed, so the eraser shape or the brush size is scaled again to
        /// keep the same on-screen size.
        /// </summary>
        public void InkCanvasViewbox_SizeChanged(SizeChangedEventArgs e)
        {
            if (IsRubberActive)
            {
                m_inkCanvas.EraserShape = CreateStylusShape(RubberSize);
            }
            else
            {
                DefaultDrawingAttributes.Width = BrushSize / m_inkCanvasViewbox.GetScaleXFactor();
                DefaultDrawingAttributes.Height = BrushSize / m_inkCanvasViewbox.GetScaleYFactor();
            }
        }

        /// <summary>
        /// Draws a filled ellipse with radii rx and ry, ringed one pixel wider in a contrasting
        /// colour, into a bitmap of width × height. It encodes it as PNG and wraps it in a
        /// single-entry cursor resource with the hotspot in the middle.
        /// </summary>
        private Cursor CreateCursor(double rx, double ry, int width, int height, SolidColorBrush brush)
        {
            DrawingVisual dv = new DrawingVisual();

            double centerX = width / 2d;
            double centerY = height / 2d;

            using (DrawingContext dc = dv.RenderOpen())
            {
                // White (the eraser) and other colours get a black ring, and black at the current
                // alpha gets a white ring, so the cursor stays visible on its own fill colour.
                if (brush.Color == Colors.White)
                {
                    dc.DrawEllipse(new SolidColorBrush(Colors.Black), null, new System.Windows.Point(centerX, centerY), rx + 1, ry + 1);
                }
                else if (brush.Color == Color.FromArgb(BrushAlpha, 0, 0, 0))
                {
                    dc.DrawEllipse(new SolidColorBrush(Colors.White), null, new System.Windows.Point(centerX, centerY), rx + 1, ry + 1);
                }
                else
                {
                    dc.DrawEllipse(new SolidColorBrush(Colors.Black), null, new System.Windows.Point(centerX, centerY), rx + 1, ry + 1);
                }
                dc.DrawEllipse(brush, null, new System.Windows.Point(centerX, centerY), rx, ry); //Draw Cursor Shape

                dc.Close();
            }

            RenderTargetBitmap rtb = new RenderTargetBitmap(width, height, 96d, 96d, PixelFormats.Pbgra32);

            rtb.Render(dv);

            using (var ms = new System.IO.MemoryStream())
            {
                var cursorPngEncoder = new PngBitmapEncoder();
                cursorPngEncoder.Frames.Add(BitmapFrame.Create(rtb));
                cursorPngEncoder.Save(ms);
                var encodedPng = ms.ToArray();
                var pngLength = encodedPng.GetLength(0);

                using (MemoryStream cursorStream = new MemoryStream())
                {
                    cursorStream.Write(BitConverter.GetBytes((short)0), 0, 2); /* ICONDIR Reserved. Must always be 0.  */
                    cursorStream.Write(BitConverter.GetBytes((short)2), 0, 2); /* icoResourceType. Must be 1 (icon) or 2 (cursor). */
                    cursorStream.Write(BitConverter.GetBytes((short)1), 0, 2); /* icoImageCount. Number of icons in the file.      */

                    cursorStream.WriteByte(32); /* ICONDIRENTRY.bWidth */
                    cursorStream.WriteByte(32); /* ICONDIRENTRY.bHeight */
                    cursorStream.WriteByte(0); /* ICONDIRENTRY.bColorCount */
                    cursorStream.WriteByte(0); /* ICONDIRENTRY.bReserved Must be 0.  */

                    // The hotspot is the bitmap centre, so for the 128 × 128 cursors used here it
                    // is at 64, 64, the centre of the circle.
                    cursorStream.Write(BitConverter.GetBytes((short)(width / 2.0)), 0, 2); /* cur_xHotspot */
                    cursorStream.Write(BitConverter.GetBytes((short)(height / 2.0)), 0, 2); /* cur_yHotspot */

                    cursorStream.Write(BitConverter.GetBytes(pngLength), 0, 4); /* ICONDIRENTRY.dwBytesInRes */
                    // The image data starts after the 6-byte header (three shorts) and the 16-byte
                    // directory entry written above, that is at byte 22.
                    cursorStream.Write(BitConverter.GetBytes(6 + 16), 0, 4); /* Image Offset */
                    cursorStream.Write(encodedPng, 0, pngLength);

                    // Rewound so the Cursor constructor reads the resource from its first byte.
                    cursorStream.Seek(0, System.IO.SeekOrigin.Begin);

                    return new Cursor(cursorStream);
                }
            }
        }
        #endregion

        // ############################################################################################################
        // Private methods

        #region Private methods
        private void CloseHandlers()
        {
            // Stops polling first, which may suspend the player. Then it removes exactly the
            // handlers CreateMediaPlayer and MergeSubtitles added, checking the same logging
            // settings so the Log handlers match.
            StopPolling();

            if (m_vlcControl != null && m_vlcControl.SourceProvider.MediaPlayer != null)
            {
                m_vlcControl.SourceProvider.MediaPlayer.OnRecord -= MediaPlayer_OnRecord;
                m_vlcControl.SourceProvider.MediaPlayer.Playing -= MediaPlayer_Playing;
                m_vlcControl.SourceProvider.MediaPlayer.EndReached -= MediaPlayer_EndReached;
                m_vlcControl.SourceProvider.MediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
                m_vlcControl.SourceProvider.MediaPlayer.SnapshotTaken -= MediaPlayer_SnapshotTaken;

                if (LoggingSettings.Default.LogStreamCapturePlayback)
                {
                    m_vlcControl.SourceProvider.MediaPlayer.Log -= MediaPlayer_Log;
                }
            }

            if (m_mergingPlayerControl != null && m_mergingPlayerControl.SourceProvider.MediaPlayer != null)
            {
                m_mergingPlayerControl.SourceProvider.MediaPlayer.Playing -= MergingMediaPlayer_Playing;
                m_mergingPlayerControl.SourceProvider.MediaPlayer.TimeChanged -= MergingMediaPlayer_TimeChanged;
                if (LoggingSettings.Default.LogStreamCaptureMerging)
                {
                    m_mergingPlayerControl.SourceProvider.MediaPlayer.Log -= MergingMediaPlayer_Log;
                }
            }
        }

        /// <summary>
        /// Helper for callers off the UI thread, such as the VLC error event: the popup properties
        /// are set through the dispatcher only when needed.
        /// </summary>
        private void OpenDynamicStreamUrlPopupDispatched()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OpenDynamicStreamUrlPopup();
                });
            }
            else
            {
                OpenDynamicStreamUrlPopup();
            }
        }

        /// <summary>
        /// Fills the URL box with a template for the device address and selects the "{id}"
        /// placeholder, so typing replaces only that part. The selection starts at the
        /// placeholder's index and spans its length.
        /// </summary>
        private void OpenDynamicStreamUrlPopup()
        {
            if (Device.RTSPEnabled)
            {
                DynamicStreamUrl = $"rtsp://{Device.Address}/stream{ID_TEXT}";
            }
            else
            {
                DynamicStreamUrl = $"https://{Device.Address}/stream/stream{ID_TEXT}.sdp";
            }

            DynamicStreamUrlSelectionStart = DynamicStreamUrl.IndexOf(ID_TEXT);
            DynamicStreamUrlSelectionLength = ID_TEXT.Length;
            ShowDynamicStreamUrlPopup = true;
        }

        /// <summary>
        /// Closes only when no drawing popup is open and nothing counts as busy. Recording,
        /// snapshot and popup completion paths call it again until both conditions hold.
        /// </summary>
        private void CloseMainWindow()
        {
            if (!ShowHandleAnnotationPopup && !m_closeAppService.IsAppBusy)
            {
                CloseHandlers();
                Application.Current.MainWindow.Close();
            }
        }

        /// <summary>
        /// Runs the action remembered before the popup opened and always resets it to None, so an
        /// action is not repeated.
        /// </summary>
        private void ExecuteExitAction()
        {
            switch (m_resumeAction)
            {
                case SelectedAction.Back:
                    Back();
                    break;
                case SelectedAction.Play:
                    DeleteAnnotations();
                    Play();
                    break;
                case SelectedAction.Close:
                    IsAnnotationActive = false;
                    CloseMainWindow();
                    break;
            }
            m_resumeAction = SelectedAction.None;
        }

        /// <summary>
        /// Overlay both images, the snapshot from video and the drawn annotations.
        /// </summary>
        private void FetchSnapshotBitmapsAndSaveSnapshot()
        {
            // Runs on the UI thread after the annotation PNG exists. The viewbox size sets the
            // area both images are drawn into.
            int viewboxWidth = (int)m_inkCanvasViewbox.ActualWidth;
            int viewboxHeight = (int)m_inkCanvasViewbox.ActualHeight;
            var tempAnnotationFileName = Path.Combine(App.AppTmpPath, m_tempAnnotationFilename);
            var snapshotFilePath = Path.Combine(App.AppTmpPath, m_vlcTempFilename);
            Image snapshotImg = null;
            Image annotationImage = Image.FromFile(tempAnnotationFileName);
            var snapshotFilenameWithoutExtension = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_snapshot";
            var storageLocation = GetStorageLocation();
            var fileName = Path.Combine(storageLocation, $"{snapshotFilenameWithoutExtension}.png");

            // Appends "_(1)", "_(2)" and so on until the name is not taken, so an earlier snapshot
            // from the same second is not overwritten.
            int i = 1;
            while (File.Exists(fileName))
            {
                fileName = Path.Combine(storageLocation, $"{snapshotFilenameWithoutExtension}_({i}).png");
                i++;
            }

            Task.Run(() =>
            {
                try
                {
                    snapshotImg = Image.FromFile(snapshotFilePath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }).Wait();

            var success = Task.Run(() =>
            {
                try
                {
                    if (snapshotImg == null)
                    {
                        return false;
                    }

                    using (snapshotImg)
                    {
                        // The canvas has the annotation's size. The video frame is scaled into the
                        // viewbox area, and the annotation is drawn over it unscaled and clipped
                        // to the same area.
                        using (var mergedImg = new Bitmap(annotationImage.Width, annotationImage.Height))
                        {
                            using (Graphics grp = Graphics.FromImage(mergedImg))
                            {
                                grp.InterpolationMode = InterpolationMode.HighQualityBicubic;

                                grp.DrawImage(snapshotImg, new System.Drawing.Rectangle(0, 0, viewboxWidth, viewboxHeight));
                                grp.DrawImageUnscaledAndClipped(annotationImage, new System.Drawing.Rectangle(0, 0, viewboxWidth, viewboxHeight));
                                grp.Save();
                            }

                            try
                            {
                                mergedImg.Save(fileName, ImageFormat.Png);
                            }
                            catch (Exception)
                            {
                                return false;
                            }
                        }
                    }

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }).Result;

            // Cleanup temp files and contents
            Task.Run(() =>
            {
                try
                {
                    snapshotImg?.Dispose();
                    snapshotImg = null;

                    File.Delete(snapshotFilePath);
                }
                catch (IOException)
                {
                    return false;
                }

                try
                {
                    annotationImage.Dispose();
                    annotationImage = null;

                    File.Delete(tempAnnotationFileName);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }).Wait();

            if (success)
            {
                NotificationManager.ShowAsync(new NotificationContent { Message = Resources.capture_snapshot_saved, Type = NotificationType.Success }, "MainWindowToastArea");
            }
            else
            {
                NotificationManager.ShowAsync(new NotificationContent { Message = Resources.capture_snapshot_could_not_be_saved, Type = NotificationType.Error }, "MainWindowToastArea");
            }

            // Re-enables snapshots and then completes a pending app close, if one is waiting.
            IsSnapshotActive = true;

            if (m_waitingForCompletion)
            {
                CloseMainWindow();
            }
        }

        /// <summary>
        /// Makes sure the configured folder exists. Unless the location is forced, the user is
        /// asked once whether to pick another folder, and the question is then switched off. A
        /// changed folder is saved to the settings, and the stored setting is returned.
        /// </summary>
        private string GetStorageLocation()
        {
            var storageLocation = GeneralSettingsViewModel.EnsureStorageLocationExists(Settings.Default.StorageLocation);
            if (!m_settingsManager.ForcedStorageLocation && Settings.Default.AskForStorageLocation)
            {
                var message = string.Format(Resources.dialog__change_storage_location__message, storageLocation);
                m_dialogService?.ShowDecisionQuestionBox(Resources.dialog__change_storage_location__title, message, false, null, null, null, null, false, dlgResult =>
                {
                    if (dlgResult.Result == ButtonResult.OK)
                    {
                        var dlg = new Microsoft.Win32.OpenFolderDialog
                        {
                            Title = Resources.dialog__change_storage_location__title,
                            InitialDirectory = storageLocation,
                            Multiselect = false
                        };

                        if (dlg.ShowDialog() == true)
                        {
                            storageLocation = dlg.FolderName;
                        }
                    }
                });
                Settings.Default.AskForStorageLocation = false;
                Settings.Default.Save();
            }

            if (storageLocation != Settings.Default.StorageLocation)
            {
                Settings.Default.StorageLocation = storageLocation;
                Settings.Default.Save();

                m_logger.Info($"{nameof(StreamPlayerViewModel)}.{nameof(GetStorageLocation)}: Updated storage location to '{storageLocation}'");
            }

            return Settings.Default.StorageLocation;
        }

        /// <summary>
        /// The first click on the canvas freezes the picture: it requests a frame snapshot into
        /// App.AppContentPath under the current counter name, which MediaPlayer_SnapshotTaken then
        /// shows as SnapshotImage. Notes are off while annotating during a recording, and any typed
        /// note is discarded.
        /// </summary>
        private void ActivateAnnotationMode()
        {
            if (!IsAnnotationActive)
            {
                var file = new FileInfo(Path.Combine(App.AppContentPath, $"{m_tempSnapshotFileIndex}.png"));
                m_snapshotForAnnotation = true;
                m_vlcControl?.SourceProvider.MediaPlayer.TakeSnapshot(file);

                IsAnnotationActive = true;
                IsPlayActive = true;
            }

            IsTrashActive = true;

            if (IsRecording)
            {
                if (NoteTextVisibility == Visibility.Visible)
                {
                    NoteTextVisibility = Visibility.Collapsed;
                    NoteText = string.Empty;
                }
                IsNoteActive = false;
            }
        }

        /// <summary>
        /// The eraser size is divided by the viewbox factors so that it covers the same on-screen
        /// area as the cursor drawn for it.
        /// </summary>
        private EllipseStylusShape CreateStylusShape(double size)
        {
            if (m_inkCanvasViewbox == null)
            {
                return new EllipseStylusShape(size, size);
            }
            else
            {
                return new EllipseStylusShape(size / m_inkCanvasViewbox.GetScaleXFactor(), size / m_inkCanvasViewbox.GetScaleYFactor());
            }
        }
        #endregion
    }
}
