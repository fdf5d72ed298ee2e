/*
 * Byte-coded Zoom role: Host is 0, Join is 1, None is 2.
 */
namespace dalviNo.Models.RallaRen {

	public enum ZoomRole : byte {
		Host,
		Join,
		None
	}
}
