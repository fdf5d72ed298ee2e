using System;
using System.Text.RegularExpressions;

namespace dalviNo.Helper
{
    public static class RegexHelper
    {
        // http(s) links in plain text or HTML: the link ends at white space, a quote or an angle
        // bracket, so a link inside href="..." or <...> is found without its delimiters, and
        // punctuation ending a sentence is not part of it.
        private static readonly Regex m_urlRegex = new Regex(@"https?://[^\s""'<>]*[^\s""'<>.,;:!?]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// True if the whole text matches the pattern; IPAddress accepts dotted IPv4 addresses
        /// with octets from 0 to 255 only.
        /// </summary>
        public static bool MatchesRegex(string text, Pattern pattern, RegexOptions options)
        {
            string regex = pattern switch
            {
                Pattern.OnlyNumeric => @"^[0-9]+$",
                Pattern.IPAddress => @"^((25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\.){3}(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])$",
                Pattern.OnlyLetters => @"^[a-zA-Z]+$",
                _ => throw new ArgumentOutOfRangeException(nameof(pattern), pattern, null)
            };

            return Regex.IsMatch(text, regex, options);
        }

        public static MatchCollection GetAllURLs(string text)
        {
            return m_urlRegex.Matches(text);
        }
    }
}
