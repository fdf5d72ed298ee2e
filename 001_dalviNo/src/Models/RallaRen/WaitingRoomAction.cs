/*
 * Byte-coded waiting-room decision: Admit is 0 and Deny is 1.
 */
namespace dalviNo.Models.RallaRen {

	public enum WaitingRoomAction : byte {
		Admit,
		Deny
	}
}
