/*
 * Implementers fill themselves from raw bytes for a given WindowType; Parse returns whether it
 * succeeded.
 */
namespace dalviNo.Models.RallaRen.WindowTypes
{
    public interface IWindowTypeInfo
    {
        bool Parse(byte[] data, WindowType windowType, bool isWindows3);
    }
}
