/*
 * Turns a WindowType into the localized title string for that window, taken from the resource
 * strings. None gives an empty string. The web conference, Teams, Zoom web conference and
 * Restricted types all share the desktop title.
 */
using System;
using System.Globalization;
using dalviNo.Extensions;
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Converters {

	public class WindowTypeToLabelConverter : ConverterMarkupExtension<WindowTypeToLabelConverter> {

		/// <summary>
		/// The value is unboxed straight to WindowType, so null throws NullReferenceException and a
		/// boxed value of another type throws InvalidCastException. targetType, parameter and
		/// culture are not read.
		/// </summary>
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {

			switch ((WindowType)value) {
				case WindowType.None:
					return "";
				case WindowType.Visualizer:
					return Properties.Resources.zoom_window_title_visualizer;
				case WindowType.HDMI:
					return Properties.Resources.zoom_window_title_hdmi;
				case WindowType.Browser:
					return Properties.Resources.zoom_window_title_browser;
				case WindowType.Miracast:
					return Properties.Resources.zoom_window_title_miracast;
				case WindowType.AirplayChromecast:
					return Properties.Resources.zoom_window_title_airplay_chromecast;
				case WindowType.Video:
					return Properties.Resources.zoom_window_title_video;
				case WindowType.VSolutionCastOrApp:
					return Properties.Resources.zoom_window_title_vsolution_cast_app;
				case WindowType.Image:
					return Properties.Resources.zoom_window_title_image;
				case WindowType.PDF:
					return Properties.Resources.zoom_window_title_pdf;
				case WindowType.OfficePPTOrPPTX:
					return Properties.Resources.zoom_window_title_office_ppt;
				case WindowType.OfficeDOCOrDOCXOrTXT:
					return Properties.Resources.zoom_window_title_office_doc;
				case WindowType.OfficeXLSOrXLSX:
					return Properties.Resources.zoom_window_title_office_xls;
				case WindowType.Whiteboard:
					return Properties.Resources.zoom_window_title_whiteboard;
				case WindowType.Audio:
					return Properties.Resources.zoom_window_title_audio;
				case WindowType.Webcam:
					return Properties.Resources.zoom_window_title_cam;
				case WindowType.StreamInput:
					return Properties.Resources.zoom_window_title_stream_input;
				case WindowType.Office365Outlook:
					return Properties.Resources.zoom_window_title_office_365_outlook;
				case WindowType.Office365Word:
					return Properties.Resources.zoom_window_title_office_365_word;
				case WindowType.Office365Excel:
					return Properties.Resources.zoom_window_title_office_365_excel;
				case WindowType.Office365PowerPoint:
					return Properties.Resources.zoom_window_title_office_365_ppt;
				case WindowType.Office365OneNote:
					return Properties.Resources.zoom_window_title_office_365_onenote;
				case WindowType.VMatrixPullStreamFromStation:
					return Properties.Resources.zoom_window_title_office_365_vmatrix_pull_stream;
				case WindowType.VMatrixStationBrowser:
					return Properties.Resources.zoom_window_title_office_365_vmatrix_station_browser;
				case WindowType.VMatrixGroupworkStream:
					return Properties.Resources.zoom_window_title_office_365_vmatrix_groupwork_stream;
				case WindowType.Office365Whiteboard:
					return Properties.Resources.zoom_window_title_office_365_whiteboard;
				// These four cases fall through to one return, so ZoomWebconference (29) and
				// Restricted (255) both yield the desktop title.
				case WindowType.Webconference:
				case WindowType.Office365Teams:
				case WindowType.ZoomWebconference:
				case WindowType.Restricted:
					return Properties.Resources.zoom_window_title_desktop;
				// Reached by VMatrixPushStreamToStation (25), which has no case of its own, and by
				// any byte with no named member, such as 18; both give an empty string.
				default:
					return "";
			}
		}

	}
}
