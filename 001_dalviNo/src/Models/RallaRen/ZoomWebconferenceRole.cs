/*
 * Same members as ZoomRole, but here Join is 0 and Host is 1.
 */
namespace dalviNo.Models.RallaRen {

	public enum ZoomWebconferenceRole : byte {
		Join,
		Host,
		None
	}
}
