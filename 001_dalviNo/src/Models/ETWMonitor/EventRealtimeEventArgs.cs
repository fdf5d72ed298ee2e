using System;
using static Vanara.PInvoke.AdvApi32;

namespace dalviNo.Models.ETWMonitor;

/// <summary>
/// One event of a real-time ETW session: its level, the process that wrote it and its text.
/// </summary>
public class EventRealtimeEventArgs : EventArgs
{
    public TRACE_LEVEL Level { get; }
    public uint ProcessId { get; }
    public string Message { get; }

    public EventRealtimeEventArgs(TRACE_LEVEL level, uint processId, string message)
    {
        Level = level;
        ProcessId = processId;
        Message = message;
    }
}
