/*
 * Type-specific window details, filled by Parse from raw bytes, which returns a bool.
 */
namespace dalviNo.Models.RallaRen {

	public interface IWindowTypeInfo {

		bool Parse(byte[] data, WindowType windowType, bool isWindows3);

	}
}
