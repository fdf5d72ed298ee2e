/*
 * Declares parsing of a raw byte payload, reporting success as a bool.
 */
namespace dalviNo.Models.RallaRen
{
    public interface IDataParser
    {
        bool Parse(byte[] data);
    }
}
