/*
 * Names the logging outputs to select: none, ETW, NLog, or both.
 */
using NLog;
using System.Diagnostics.Tracing;

namespace DraviZo
{
    public enum LogBackend
    {
        None,
        ETW,
        NLog,
        Both
    }
}
