/*
 * Turns user-entered text into IPv4 addresses, either from dotted notation or from letter-only IDs
 * read as base-26 numbers. The number's bytes form the address, and a connection ID also carries a
 * seed byte. Every public parser rejects a first octet of 0 or 224–239, and the address
 * 255.255.255.255.
 */
using System;
using System.Text.RegularExpressions;
using System.Net;

namespace dalviNo.Helper
{
    public static class DeviceIDHelper
    {
        public static bool TryParseIPAddress(string text, out IPAddress? ipAddress)
        {
            ipAddress = null;
            // The text must pass both the pattern check and IPAddress.TryParse.
            if (!RegexHelper.MatchesRegex(text, Pattern.IPAddress, RegexOptions.IgnoreCase)) { return false; }
            if (!IPAddress.TryParse(text, out ipAddress)) { return false; }

            byte firstByte = ipAddress.GetAddressBytes()[0];
            // Rejects first octet 0, the multicast range 224–239 and the limited broadcast
            // address.
            if (firstByte == 0 || (firstByte >= 224 && firstByte <= 239) || ipAddress.Equals(IPAddress.Broadcast))
            {
                return false;
            }

            return true;
        }

        public static bool TryParseIPAddressOrCastID(string text, out IPAddress? ipAddress)
        {
            // Text not matching the address pattern is treated as a letter ID instead.
            if (RegexHelper.MatchesRegex(text, Pattern.IPAddress, RegexOptions.IgnoreCase))
            {
                if (!IPAddress.TryParse(text, out ipAddress)) { return false; }
            }
            else
            {
                if (!DeviceIDHelper.TryParseCastID(text, out ipAddress)) { return false; }
            }

            byte firstByte = ipAddress!.GetAddressBytes()[0];
            if (firstByte == 0 || (firstByte >= 224 && firstByte <= 239) || ipAddress.Equals(IPAddress.Broadcast))
            {
                return false;
            }

            return true;
        }

        private static bool TryParseCastID(string id, out IPAddress? ipAddress)
        {
            ipAddress = new(0);

            if (!DeviceIDHelper.TryParseBase26String(id, out ulong idInt))
            {
                return false;
            }

            // The range 2^24 to 2^32−1 keeps the value to four bytes with a nonzero top byte, so
            // the first octet is never 0.
            if (idInt < 16777216 || idInt > 4294967295) { return false; }

            try
            {
                // On a little-endian machine, 167772161 (0x0A000001) gives bytes 01,00,00,0A,
                // which reversed give 10.0.0.1.
                byte[] idBits = BitConverter.GetBytes(idInt);
                byte[] ipBytes = 
                    [idBits[3], idBits[2], idBits[1], idBits[0]];
                ipAddress = new(ipBytes);
                return true;
            }
            catch (Exception) { }

            return false;
        }

        public static bool TryParseConnectionID(string id, out IPAddress? ipAddress, out byte seed)
        {
            ipAddress = new(0);
            seed = 0;

            if (!DeviceIDHelper.TryParseBase26String(id, out ulong idInt))
            {
                return false;
            }

            // The value must need exactly five bytes: 2^32 to 2^40−1.
            if (idInt < 4294967296 || idInt > 1099511627775) { return false; }

            try
            {
                byte[] idBits = BitConverter.GetBytes(idInt);
                byte[] ipBytes = 
                    [idBits[4], idBits[3], idBits[1], idBits[0]];
                ipAddress = new(ipBytes);
                seed = idBits[2];
                
                byte firstByte = ipAddress.GetAddressBytes()[0];
                return firstByte != 0 && !(firstByte >= 224 && firstByte <= 239) 
                    && !ipAddress.Equals(IPAddress.Broadcast);
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// 'A' is digit 0 and 'Z' is 25, and the last character is least significant, so "BA" gives
        /// 26. Case is ignored, any non-letter fails, and an empty string succeeds with 0.
        /// </summary>
        private static bool TryParseBase26String(string val, out ulong result)
        {
            result = 0;
            char[] chars = val.ToUpper().ToCharArray();

            int i = chars.Length - 1;
            foreach (char c in chars)
            {
                if (c < 'A' || c > 'Z') { return false; }

                try { result += (ulong)(Math.Pow(26, chars.Length - 1 - i) * (chars[i] - 65)); }
                catch (Exception) { return false; }

                --i;
            }
            return true;
        }
    }
}
