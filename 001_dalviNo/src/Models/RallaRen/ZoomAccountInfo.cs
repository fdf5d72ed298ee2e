using System.Text;

namespace dalviNo.Models.RallaRen
{
    /// <summary>
    /// Parses the local Zoom account information: the personal meeting id (or its join link) as a
    /// UTF-8 string.
    /// </summary>
    public class ZoomAccountInfo : IDataParser
    {
        public string PersonalId { get; set; } = string.Empty;

        public bool Parse(byte[] data)
        {
            // Trailing zero bytes of a fixed-size field are not part of the id.
            string personalId = Encoding.UTF8.GetString(data).TrimEnd('\0');
            if (string.IsNullOrEmpty(personalId)) { return false; }

            this.PersonalId = personalId;

            return true;
        }
    }
}
