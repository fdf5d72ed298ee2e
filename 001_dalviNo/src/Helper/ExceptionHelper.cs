using System.Runtime.InteropServices;

namespace dalviNo.Helper
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Joins the message of each exception in the chain with " --&gt; ", e.g. "Outer --&gt;
        /// Inner"; the chain ends at the first inner exception whose message is empty.
        /// </summary>
        public static string GetMessages(Exception ex, bool showType)
        {
            if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
            {
                return $"{(showType ? $"({ex.GetType()}) " : string.Empty)}{ex.Message} --> {GetMessages(ex.InnerException, showType)}";
            }

            return $"{(showType ? $"({ex.GetType()}) " : string.Empty)}{ex.Message}";
        }

        /// <summary>
        /// With hr 0 it reads the last Win32 error, so it must run right after the failing call,
        /// before any other interop; e.g. 5 gives "0x00000005, Access is denied.".
        /// </summary>
        public static string FormatWin32Error(int hr = 0)
        {
            var ex = new System.ComponentModel.Win32Exception(hr != 0 ? hr : Marshal.GetLastWin32Error());
            return $"0x{ex.NativeErrorCode:X08}{(string.IsNullOrEmpty(ex.Message) ? string.Empty : ", " + ex.Message)}";
        }
    }
}
