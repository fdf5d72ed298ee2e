/*
 * Reads a two-byte status where byte 0 equal to 0x01 means active and byte 1 must be a defined
 * WebconferenceMode.
 */
using System;

namespace dalviNo.Models.RallaRen
{
    public class WebconferenceStatus : IDataParser
    {
        public bool Active { get; set; }
        public WebconferenceMode Mode { get; set; }

        public bool Parse(byte[] data)
        {
            if (data.Length < 2) return false;
            this.Active = data[0] == 0x01;
            // An undefined mode returns false after Active has already been updated.
            if(Enum.IsDefined(typeof(WebconferenceMode), data[1]))
            {
                this.Mode = (WebconferenceMode)data[1];
            } else
            {
                return false;
            }
            return true;
        }
    }
}
