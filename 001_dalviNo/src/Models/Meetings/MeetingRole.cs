/*
 * Meeting roles for WebRTC and Zoom; only the Zoom role adds Local.
 */
namespace dalviNo.Models.Meetings {

	public enum WebRTCMeetingRole {
		My,
		Join
	}

	public enum ZoomMeetingRole {
		My,
		Join,
		Local
	}

}
