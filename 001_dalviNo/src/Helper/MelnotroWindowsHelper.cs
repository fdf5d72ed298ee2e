/*
 * Queries a device through its command interface for its window layout, preview snapshots, meeting
 * state and content sources. Every query returns a CommResults status and delivers its data
 * through out parameters. GetWindowsInfo first fetches the window list, whose reference size and
 * window geometry then drive GetPreviewImages. That method takes one JPEG preview and slices it
 * into a bitmap for each window. IsMeetingWindow is the one test for meeting windows, and the
 * lookups, availability checks and titles all build on it. CalculateWindowImageSize scales to the
 * main window's height, which is read once on the UI dispatcher and then tracked through its
 * SizeChanged event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;
using dalviNo.Extensions;
using dalviNo.Models;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen;
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Helper
{
    /// <summary>
    /// Pairs a window list with its preview bitmaps. PreviewImages holds one entry per element of
    /// Windows.Windows, in the same order, and the entry is null for a window with no size.
    /// </summary>
    public class MelnotroWindowsInfo
    {
        public MelnotroWindows? Windows;
        public List<Bitmap>? PreviewImages;
    }
    
    public static class MelnotroWindowsHelper
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cached height of the application's main window. LoadMainWindowSize sets it and
        /// MainWindowSizeChanged keeps it current; it stays 0 until a main window has been found.
        /// </summary>
        private static double m_mainWindowActualHeight;
        /// <summary>
        /// Becomes true once the height has been read and the SizeChanged handler attached, so the
        /// handler is subscribed only once.
        /// </summary>
        private static bool m_isMainWindowSizeAvailable = false;
        
        /// <summary>
        /// Makes two device round trips, windows first, because the preview crop needs their
        /// reference size and positions. windowsInfo stays null unless both calls succeed, and the
        /// first non-OK status is returned unchanged.
        /// </summary>
        public static CommResults GetWindowsInfo(Device device, ushort? width, ushort? height, out MelnotroWindowsInfo? windowsInfo)
        {
            const string methodName = "MelnotroWindowsHelper.GetWindowsInfo";
            
            windowsInfo = null;

            CommResults result;

            // Get all windows               
            result = device.Commands.GetWindows(device, out MelnotroWindows? windows);

            if (result != CommResults.OK)
            {
                m_logger.Error($"{methodName}: Failed to get windows (Error: {Communicator.GetError(result)})");

                return result;
            }

            // Get preview image
            result = GetPreviewImages(device, windows!, width, height, true, out List<Bitmap> previewImages);

            if (result != CommResults.OK)
            {
                // A busy device is treated as a passing state and logged only as a warning, but
                // the caller still receives Err_Busy.
                if (result == CommResults.Err_Busy)
                {
                    m_logger.Warn($"{methodName}: Failed to get preview window -> Device is busy (ignored, simply retry again)");
                }
                else
                {
                    m_logger.Error($"{methodName}: Failed to get preview window (Error: {Communicator.GetError(result)})");
                }

                return result;
            }
            
            windowsInfo = new MelnotroWindowsInfo()
            {
                Windows = windows,
                PreviewImages = previewImages,
            };

            return result;
        }
        
        /// <summary>
        /// Produces one list entry per window from a single preview request. On a non-OK result the
        /// list stays empty and the status is passed back.
        /// </summary>
        public static CommResults GetPreviewImages(Device device, MelnotroWindows windows, ushort? width, ushort? height, bool desktopImageForMeetingWindow, out List<Bitmap> previewImages)
        {
            previewImages = new List<Bitmap>();

            PreviewWindow? previewWindow = null;

            // A null width or height falls back to the reference size reported with the window
            // list.
            ushort heightParam = height ?? windows.ReferenceHeight;
            ushort widthParam = width ?? windows.ReferenceWidth;
		
            // previewWindow starts out null and is filled by the command through ref; the code
            // below reads its Image only after an OK result.
            CommResults result = device.Commands.GetPreviewWindow(device, widthParam, heightParam, PictureType.Jpeg, PreviewSource.Main, ref previewWindow);

            if (result == CommResults.OK)
            {
                bool isPreviewImageShared = false;

                foreach (MelnotroWindow window in windows.Windows)
                {
                    // Only windows with a positive width and height get an image.
                    if (window.Width > 0 && window.Height > 0)
                    {
                        // The factors map reference coordinates to preview pixels. Example: a
                        // 960x540 preview with a 1920x1080 reference gives 0.5 on both axes. A
                        // window at (100,50) sized 800x600 then crops at (50,25), with width
                        // floor(400)-0.5=399.5 truncated to 399 and height 299.
                        float cropWidthPercent = previewWindow!.Image!.Width / (float)windows.ReferenceWidth;
                        float cropHeightPercent = previewWindow.Image.Height / (float)windows.ReferenceHeight;

                        Rectangle cropRect = new ()
                        {
                            X = (int)Math.Ceiling(cropWidthPercent * window.X),
                            Y = (int)Math.Ceiling(cropHeightPercent * window.Y),
                            Width = (int)(Math.Floor(cropWidthPercent * window.Width) - cropWidthPercent),
                            Height = (int)(Math.Floor(cropHeightPercent * window.Height) - cropHeightPercent),
                        };

                        // Meeting window is whole Desktop, so return the desktop image is ok as well.
                        Bitmap? croppedImage;

                        // A meeting window covers the whole desktop, so when the flag is set the
                        // uncropped preview itself goes into the list and is marked as shared.
                        if (IsMeetingWindow(window.WindowType) && desktopImageForMeetingWindow)
                        {
                            croppedImage = previewWindow.Image;
                            isPreviewImageShared = true;
                        }
                        else
                        {
                            // cropRect is in preview-pixel coordinates, not reference coordinates.
                            croppedImage = previewWindow.Image.CropBitmap(cropRect);
                        }

                        previewImages.Add(croppedImage);
                    }
                    else
                    {
                        // The null placeholder keeps list positions aligned with windows.Windows.
                        previewImages.Add(null!);
                    }
                }

                // The full preview is disposed only when no list entry refers to it; once it has
                // been handed out for a meeting window, the caller holds it.
                if (!isPreviewImageShared)
                {
                    previewWindow?.Image?.Dispose();
                }
            }

            return result;
        }
        
        /// <summary>
        /// Returns the display size as a Point with X as width and Y as height. The height equals
        /// the main window's height and the width keeps the window's aspect ratio. Example: with a
        /// main height of 600 and a 1920x1080 window, the ratio is about 1.778 and the result is
        /// (1066, 600) after truncation.
        /// </summary>
        public static Point CalculateWindowImageSize(ushort melnotroWindowWidth, ushort melnotroWindowHeight)
        {
            // Before any main window exists, the cached height is still 0.
            LoadMainWindowSize();

            double height = m_mainWindowActualHeight;
            float ratio = melnotroWindowWidth / (float)melnotroWindowHeight;

            // The casts to ushort drop the fractional part, so 600.7 becomes 600.
            ushort? imageHeight = (ushort?)height;
            ushort? imageWidth = (ushort?)(height * ratio);

            return new Point(imageWidth!.Value, imageHeight!.Value);
        }
        
        /// <summary>
        /// Restricted counts as a meeting here, and IsTeamsMeeting also treats it as Teams.
        /// </summary>
        public static bool IsMeetingWindow(WindowType windowType)
        {
            return windowType == WindowType.ZoomWebconference || 
                   windowType == WindowType.Office365Teams ||
                   windowType == WindowType.Webconference ||
                   windowType == WindowType.Restricted;
        }
        
        public static bool IsTeamsMeeting(WindowType windowType)
        {
            return windowType == WindowType.Office365Teams || windowType == WindowType.Restricted;
        }

        public static bool IsZoomMeeting(WindowType windowType)
        {
            return windowType == WindowType.ZoomWebconference;
        }

        public static bool IsWebRTCMeeting(WindowType windowType)
        {
            return windowType == WindowType.Webconference;
        }

        /// <summary>
        /// Get the content of current meeting window.
        /// </summary>
        public static CommResults GetComposerMeetingContent(Device device, out MelnotroContent? content)
        {
            string methodName = $"{nameof(MelnotroWindowsHelper)}.{nameof(GetComposerMeetingContent)}";

            content = null;
            
            CommResults result;
            
            // Get composer meeting state: HDMI1
            result = device.Commands.GetContentsPerOutput(device, MelnotroOutput.HDMI1, out ContentsPerOutput? outputContents);

            if (result != CommResults.OK)
            {
                m_logger.Error($"{methodName}: Failed to get content per output (Error: {Communicator.GetError(result)})");
                return result;
            }
            
            // Only the HDMI1 output is examined. The result is the first content whose type is a
            // meeting type, or null with an OK status when there is none.
            content = outputContents!.Contents.FirstOrDefault(x => IsMeetingWindow(x.WindowType));

            return result;
        }

        /// <summary>
        /// Get current active meeting window.
        /// </summary>
        public static CommResults GetMeetingWindow(Device device, out MelnotroWindow? window)
        {
            string methodName = $"{nameof(MelnotroWindowsHelper)}.{nameof(GetMeetingWindow)}";

            window = null;

            CommResults result;
            
            // Get MS Teams meeting window
            result = device.Commands.GetWindows(device, out MelnotroWindows? windows);

            if (result != CommResults.OK)
            {
                m_logger.Error($"{methodName}: Failed to get windows (Error: {Communicator.GetError(result)})");
                return result;
            }

            // Takes the first window with a meeting type; when none exists, window stays null and
            // OK is still returned.
            window = windows!.Windows.FirstOrDefault(x => IsMeetingWindow(x.WindowType));

            return result;
        }
        
        /// <summary>
        /// Get current active meeting window ID.
        /// </summary>
        public static CommResults GetMeetingWindowId(Device device, out byte windowId)
        {
            string methodName = $"{nameof(MelnotroWindowsHelper)}.{nameof(GetMeetingWindowId)}";

            // Callers receive byte.MaxValue when the status query fails.
            windowId = byte.MaxValue;

            CommResults result;
            
            result = device.Commands.GetMelnotroStatus(device, out MelnotroStatus? status);

            if (result == CommResults.OK)
            {
                windowId = status!.MeetingWindowId;
            }

            if (result != CommResults.OK)
            {
                m_logger.Error($"{methodName}: Failed to get meeting window ID (Error: {Communicator.GetError(result)})");
            }

            return result;
        }
        
        /// <summary>
        /// Check if a free window is available or a meeting window is already active (if so, no new window should be opened).
        /// </summary>
        public static CommResults IsFreeWindowAvailableOrMeetingActive(Device device, out bool isFreeWindowAvailable, out bool isMeetingActive)
        {
            string methodName = $"{nameof(MelnotroWindowsHelper)}.{nameof(IsFreeWindowAvailableOrMeetingActive)}";

            isFreeWindowAvailable = false;
            isMeetingActive = false;

            CommResults result = device.Commands.GetWindows(device, out MelnotroWindows? windows);

            if (result != CommResults.OK)
            {
                m_logger.Error($"{methodName}: Failed to get windows (Error: {Communicator.GetError(result)})");
            }
            else
            {
                // A window slot whose type is None counts as free. Both flags stay false when the
                // window query fails.
                isFreeWindowAvailable = windows!.Windows.Any(x => x.WindowType == WindowType.None);
                isMeetingActive = windows.Windows.Any(x => IsMeetingWindow(x.WindowType));
            }

            return result;
        }
        
        public static CommResults IsContentSourceAvailable(Device device, ContentSourceType type, out bool result)
        {
            string methodName = $"{nameof(MelnotroWindowsHelper)}.{nameof(IsContentSourceAvailable)}";

            // The out flag reports availability and the return value reports the communication
            // status. The flag stays false on failure or when no source has the requested type.
            result = false;
            
            CommResults commResult = device.Commands.GetContentSources(device, out ContentSources? sources);

            if (commResult != CommResults.OK)
            {
                m_logger.Error($"{methodName}: Failed to get content sources (Error: {Communicator.GetError(commResult)})");
            }
            else
            {
                result = sources!.Sources.Any(x => x.ContentType == type);
            }

            return commResult;
        }

        public static CommResults IsWebconferenceAppRunning(Device device, out bool isMeetingActive)
        {
            isMeetingActive = false;
            
            CommResults result = device.Commands.GetWebconferenceAppStatus(device, out WebconferenceAppStatus? status);

            if (result == CommResults.OK)
            {
                // A nonzero AppId is taken to mean a webconference app is running.
                isMeetingActive = status?.AppId != 0;
            }
           
            return result;
        }
        
        private static void MainWindowSizeChanged(object sender, System.Windows.SizeChangedEventArgs args)
        {
            // After the first load, this keeps the cached height in step with resizes, so later
            // calls to CalculateWindowImageSize use the current size.
            m_mainWindowActualHeight = args.NewSize.Height;
        }

        /// <summary>
        /// Reads the height on the UI dispatcher, which owns the main window, and blocks until that
        /// read is done. If there is no application or main window yet, nothing is stored and the
        /// flag stays false, so the next call tries again.
        /// </summary>
        private static void LoadMainWindowSize()
        {
            if (!m_isMainWindowSizeAvailable)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (Application.Current?.MainWindow != null)
                    {
                        m_mainWindowActualHeight = Application.Current.MainWindow.ActualHeight;
                        Application.Current.MainWindow.SizeChanged += MainWindowSizeChanged;
                        m_isMainWindowSizeAvailable = true;
                    }
                });
            }
        }

        /// <summary>
        /// Meeting windows always get the generic desktop title. Other windows use the name from
        /// their type-specific info when it is non-empty, checked in the order below, and otherwise
        /// fall back to the localized type name.
        /// </summary>
        public static string GetWindowTitle(MelnotroWindow window)
        {
            if (IsMeetingWindow(window.WindowType))
            {
                return GetWindowTypeString(window.WindowType);
            }
            
            if (window.WindowTypeInfo is VisualizerAndHDMIWindowTypeInfo vizOrHdmi)
            {
                return !string.IsNullOrEmpty(vizOrHdmi.InputName) ? vizOrHdmi.InputName : GetWindowTypeString(window.WindowType);
            }
            
            if (window.WindowTypeInfo is BrowserWindowTypeInfo browser)
            {
                return !string.IsNullOrEmpty(browser.Title) ? browser.Title : GetWindowTypeString(window.WindowType);
            }
            
            if (window.WindowTypeInfo is StreamWindowTypeInfo streamInfo)
            {
                return !string.IsNullOrEmpty(streamInfo.Name) ? streamInfo.Name : GetWindowTypeString(window.WindowType);
            }
            
            if (window.WindowTypeInfo is ImageWindowTypeInfo imageInfo)
            {
                return !string.IsNullOrEmpty(imageInfo.FileName) ? imageInfo.FileName : GetWindowTypeString(window.WindowType);
            }
            
            if (window.WindowTypeInfo is OfficeWindowTypeInfo officeInfo)
            {
                return !string.IsNullOrEmpty(officeInfo.DocumentName) ? officeInfo.DocumentName : GetWindowTypeString(window.WindowType);
            }
            
            if (window.WindowTypeInfo is WebcamWindowTypeInfo camInfo)
            {
                return !string.IsNullOrEmpty(camInfo.CameraName) ? camInfo.CameraName : GetWindowTypeString(window.WindowType);
            }
            if (window.WindowTypeInfo is StreamInputWindowTypeInfo streamInputInfo)
            {
                return !string.IsNullOrEmpty(streamInputInfo.StreamName) ? streamInputInfo.StreamName : GetWindowTypeString(window.WindowType);
            }
            
            // Reached when the type info matches none of the known info classes, for example when
            // it is null.
            return GetWindowTypeString(window.WindowType);
        }

        public static string GetWindowTypeString(WindowType windowType)
        {
            // All meeting types share the desktop title. Any type not listed, such as None, yields
            // an empty string.
            return windowType switch
            {
                WindowType.Visualizer => Properties.Resources.zoom_window_title_visualizer,
                WindowType.HDMI => Properties.Resources.zoom_window_title_hdmi,
                WindowType.Browser => Properties.Resources.zoom_window_title_browser,
                WindowType.Miracast => Properties.Resources.zoom_window_title_miracast,
                WindowType.AirplayChromecast => Properties.Resources.zoom_window_title_airplay_chromecast,
                WindowType.Video => Properties.Resources.zoom_window_title_video,
                WindowType.VSolutionCastOrApp => Properties.Resources.zoom_window_title_vsolution_cast_app,
                WindowType.Image => Properties.Resources.zoom_window_title_image,
                WindowType.PDF => Properties.Resources.zoom_window_title_pdf,
                WindowType.OfficePPTOrPPTX => Properties.Resources.zoom_window_title_office_ppt,
                WindowType.OfficeDOCOrDOCXOrTXT => Properties.Resources.zoom_window_title_office_doc,
                WindowType.OfficeXLSOrXLSX => Properties.Resources.zoom_window_title_office_xls,
                WindowType.Whiteboard => Properties.Resources.zoom_window_title_whiteboard,
                WindowType.Audio => Properties.Resources.zoom_window_title_audio,
                WindowType.Webcam => Properties.Resources.zoom_window_title_cam,
                WindowType.StreamInput => Properties.Resources.zoom_window_title_stream_input,
                WindowType.Office365Outlook => Properties.Resources.zoom_window_title_office_365_outlook,
                WindowType.Office365Word => Properties.Resources.zoom_window_title_office_365_word,
                WindowType.Office365Excel => Properties.Resources.zoom_window_title_office_365_excel,
                WindowType.Office365PowerPoint => Properties.Resources.zoom_window_title_office_365_ppt,
                WindowType.Office365OneNote => Properties.Resources.zoom_window_title_office_365_onenote,
                WindowType.VMatrixPullStreamFromStation => Properties.Resources.zoom_window_title_office_365_vmatrix_pull_stream,
                WindowType.VMatrixStationBrowser => Properties.Resources.zoom_window_title_office_365_vmatrix_station_browser,
                WindowType.VMatrixGroupworkStream => Properties.Resources.zoom_window_title_office_365_vmatrix_groupwork_stream,
                WindowType.Office365Whiteboard => Properties.Resources.zoom_window_title_office_365_whiteboard,
                WindowType.Office365Planner => Properties.Resources.zoom_window_title_office_365_planner,
                WindowType.Webconference or WindowType.Office365Teams or WindowType.ZoomWebconference or WindowType.Restricted => Properties.Resources.zoom_window_title_desktop,
                _ => string.Empty
            };
        }
    }
}
