/*
 * Byte-coded web conference mode: Native is 0 and Video is 1.
 */
namespace dalviNo.Models.RallaRen {

	public enum WebconferenceMode : byte {
		Native,
		Video
	}
}
