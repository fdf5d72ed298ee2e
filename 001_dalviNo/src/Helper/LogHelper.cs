using NLog;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace dalviNo.Helper
{
    public static class LogHelper
    {
        /// <summary>
        /// Routes to the method for the given level; any other level, such as Off, and enabled
        /// being false both log nothing.
        /// </summary>
        public static void Log(Logger logger, bool enabled, LogLevel level, string msg, Exception? ex = null)
        {
            if (enabled)
            {
                if (level == LogLevel.Trace)
                {
                    if (ex != null)
                    {
                        logger.Trace(ex, msg);
                    }
                    else
                    {
                        logger.Trace(msg);
                    }
                }
                else if (level == LogLevel.Debug)
                {
                    if (ex != null)
                    {
                        logger.Debug(ex, msg);
                    }
                    else
                    {
                        logger.Debug(msg);
                    }
                }
                else if (level == LogLevel.Info)
                {
                    if (ex != null)
                    {
                        logger.Info(ex, msg);
                    }
                    else
                    {
                        logger.Info(msg);
                    }
                }
                else if (level == LogLevel.Warn)
                {
                    if (ex != null)
                    {
                        logger.Warn(ex, msg);
                    }
                    else
                    {
                        logger.Warn(msg);
                    }
                }
                else if (level == LogLevel.Error)
                {
                    if (ex != null)
                    {
                        logger.Error(ex, msg);
                    }
                    else
                    {
                        logger.Error(msg);
                    }
                }
                else if (level == LogLevel.Fatal)
                {
                    if (ex != null)
                    {
                        logger.Fatal(ex, msg);
                    }
                    else
                    {
                        logger.Fatal(msg);
                    }
                }
            }
        }

        /// <summary>
        /// With errorCode 0 the last Win32 error is read, so this must be called straight after the
        /// failing native call.
        /// </summary>
        public static void OutputWin32Error(Logger logger, string message, int errorCode = 0)
        {
            if (errorCode == 0)
            {
                errorCode = Marshal.GetLastWin32Error();
            }

            logger.Error($"{message}: 0x{errorCode:X08} ({new Win32Exception(errorCode).Message})");
        }
    }
}
