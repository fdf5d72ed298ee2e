using System.Drawing;

using dalviNo.Models.RallaRen;
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Helper {
	/// <summary>
	/// Pairs a window whose type-specific details are of type T with its preview image.
	/// </summary>
	public class MelnotroWindowInfo<T> where T : IWindowTypeInfo {
		public MelnotroWindow<T> Window;
		public Bitmap PreviewImage;
	}

	/// <summary>
	/// Same pairing as the generic form, but reached through the IMelnotroWindow interface.
	/// </summary>
	public class MelnotroWindowInfo {
		public IMelnotroWindow Window;
		public Bitmap PreviewImage;
	}
}
