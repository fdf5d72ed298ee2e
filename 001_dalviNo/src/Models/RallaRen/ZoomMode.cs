/*
 * Byte-coded Zoom mode: local only, join only, or both of them.
 */
namespace dalviNo.Models.RallaRen {

	public enum ZoomMode : byte {
		LocalOnly,
		JoinOnly,
		Both
	}
}
