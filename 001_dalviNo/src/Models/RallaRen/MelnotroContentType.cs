/*
 * Byte-coded content sources; values jump from 3 to 10, 11 and 13.
 */
namespace dalviNo.Models.RallaRen {

	public enum MelnotroContentType : byte {
		HDMI,
		Visualizer,
		DiscPlayer,
		Computer,
		Camera = 10,
		StreamInput = 11,
		Melnotro = 13
	}
}
