using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Models.RallaRen {

	/// <summary>
	/// Builds a window from its decoded fields. isRestricted is an input here but IMelnotroWindow has
	/// no matching property.
	/// </summary>
	interface IWindowFactory {

		IMelnotroWindow Create(byte id, WindowType windowType, bool isFullscreen, ushort x, ushort y, ushort width, ushort height, bool isMuted, byte volume,
			bool isAuxOnSecondOutput, bool isTransparentWindowForRecording, bool isSharedOverWebRTC, bool isRestricted, IWindowTypeInfo windowTypeInfo);

	}
}
