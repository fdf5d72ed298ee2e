using System.Text;

namespace dalviNo.Helper
{
    public static class FormatHelper
    {
        public const int MAX_DISPLAY_NAME_LENGTH = 63;

        /// <summary>
        /// Spaces out digits, e.g. 1234567890 gives "123 456 7890" and 12345678901 gives "123 4567
        /// 8901".
        /// </summary>
        public static string FormatZoomMeetingId(ulong id)
        {
            string txt = id.ToString();

            return Format(txt, 3, txt.Length <= 10 ? 6 : 7);
        }

        /// <summary>
        /// Seven characters give "ABC DEFG"; from eight on the second space moves to index 6, e.g.
        /// "ABCDEFGH" gives "ABC DEF GH".
        /// </summary>
        public static string FormatConnectionId(string text)
        {
            return Format(text.ToUpperInvariant(), 3, text.Length <= 7 ? 7 : 6);
        }

        /// <summary>
        /// A space goes before the characters at the two indexes; an index past the end adds no
        /// space.
        /// </summary>
        private static string Format(string text, int firstSeparatorPos, int secondSeparatorPos)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                if (i == firstSeparatorPos || i == secondSeparatorPos)
                {
                    sb.Append(' ');
                }

                sb.Append(text[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keeps whole characters while the UTF-8 byte total fits, e.g. "aé" with limit 2 gives "a"
        /// since é takes 2 bytes; each surrogate of a pair is encoded alone, and a lone surrogate
        /// encodes as 3 bytes.
        /// </summary>
        public static string TruncateToUTF8ByteLimit(string input, int byteLimit)
        {
            StringBuilder truncated = new StringBuilder();
            int currentByteCount = 0;

            foreach (char c in input)
            {
                byte[] charBytes = Encoding.UTF8.GetBytes(new[] { c });
                if (currentByteCount + charBytes.Length > byteLimit)
                    break;

                truncated.Append(c);
                currentByteCount += charBytes.Length;
            }

            return truncated.ToString();
        }
    }
}
