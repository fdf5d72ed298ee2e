/*
 * Byte-coded Zoom states, from Disconnected (0) to WaitingRoom (7), in declared order.
 */
namespace dalviNo.Models.RallaRen {

	public enum ZoomStatus : byte {
		Disconnected,
		Joining,
		Joined,
		Error,
		MeetingEndedByHost,
		JoinError_MeetingNotStarted,
		AudioConnecting,
		WaitingRoom
	}
}
