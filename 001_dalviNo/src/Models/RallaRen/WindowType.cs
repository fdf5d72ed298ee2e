/*
 * Byte codes for window kinds. Each member without an explicit value takes the previous value plus
 * one, so the numbers run from 0 to 17, skip 18, then go from 19 to 30, and Restricted is 255.
 */
namespace dalviNo.Models.RallaRen {

	public enum WindowType : byte {
		None = 0,
		Visualizer,
		HDMI,
		Browser,
		Miracast,
		AirplayChromecast,
		Video,
		VSolutionCastOrApp,
		Image,
		PDF,
		OfficePPTOrPPTX,
		OfficeDOCOrDOCXOrTXT,
		OfficeXLSOrXLSX,
		Whiteboard,
		Audio,
		Webconference,
		Webcam,
		StreamInput,
		Office365Outlook = 19,
		Office365Word,
		Office365Excel,
		Office365PowerPoint,
		Office365OneNote,
		VMatrixPullStreamFromStation,
		VMatrixPushStreamToStation,
		VMatrixStationBrowser,
		Office365Teams,
		VMatrixGroupworkStream,
		ZoomWebconference,
		Office365Whiteboard,
		Restricted = byte.MaxValue
	}
}
