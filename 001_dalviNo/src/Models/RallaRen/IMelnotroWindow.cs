/*
 * Read-only view of one window's state: a byte id, its type and a fullscreen flag, position and
 * size as ushort, mute and a byte volume, output and sharing flags, and type-specific info.
 */
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Models.RallaRen {

	public interface IMelnotroWindow {

		byte Id {
			get;
		}

		WindowType WindowType {
			get;
		}

		bool IsFullscreen {
			get;
		}

		ushort X {
			get;
		}

		ushort Y {
			get;
		}

		ushort Width {
			get;
		}

		ushort Height {
			get;
		}

		bool IsMuted {
			get;
		}

		byte Volume {
			get;
		}

		bool IsAuxOnSecondOutput {
			get;
		}

		bool IsTransparentWindowForRecording {
			get;
		}

		bool IsSharedOverWebRTC {
			get;
		}

		IWindowTypeInfo AbstractWindowTypeInfo {
			get;
		}

	}

}
