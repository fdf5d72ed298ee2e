/*
 * Playback speeds as a byte: 0 is pause, 1 is normal and 2 to 10 are faster forward. Reverse
 * speeds count down from 255, so read as signed bytes they are -1 to -10.
 */
namespace dalviNo.Models.RallaRen {

	public enum SpeedType : byte {
		Pause = 0,
		Normal = 1,
		Backward = 255,
		Forwardx2 = 2,
		Forwardx3 = 3,
		Forwardx4 = 4,
		Forwardx5 = 5,
		Forwardx6 = 6,
		Forwardx7 = 7,
		Forwardx8 = 8,
		Forwardx9 = 9,
		Forwardx10 = 10,
		Backwardx2 = 254,
		Backwardx3 = 253,
		Backwardx4 = 252,
		Backwardx5 = 251,
		Backwardx6 = 250,
		Backwardx7 = 249,
		Backwardx8 = 248,
		Backwardx9 = 247,
		Backwardx10 = 246
	};

}
