using System;
using System.Runtime.InteropServices;
using NLog;
using Vanara.PInvoke;
using static Vanara.PInvoke.AdvApi32;

namespace dalviNo.Models.ETWMonitor;

/// <summary>
/// A real-time ETW trace session that enables one provider and hands its events to RealtimeEvent.
/// The constructor starts the session (a session of the same name left by an earlier run is
/// stopped first) and enables the provider up to the given level; ProcessTraces delivers the
/// events on the calling thread and returns once the listener is disposed. Events written with
/// EventWriteString carry their text, other events a short description.
/// </summary>
public sealed class EventRealtimeListener : IDisposable
{
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    private const uint INVALID_PROCESSTRACE_HANDLE_32 = 0xFFFFFFFF;

    private readonly string m_sessionName;
    private readonly int m_propertiesSize;
    private IntPtr m_properties;
    private ulong m_sessionHandle;
    private ulong m_consumerHandle = INVALID_PROCESSTRACE_HANDLE;
    // Kept in a field, so the delegate outlives the native callback registration
    private readonly EventRecordCallback m_eventRecordCallback;
    private readonly object m_lock = new object();
    private bool m_disposed;

    public string Description { get; set; } = string.Empty;

    public event EventHandler<EventRealtimeEventArgs>? RealtimeEvent;

    public EventRealtimeListener(Guid providerGuid, string sessionName, TRACE_LEVEL level)
    {
        m_sessionName = sessionName;
        m_eventRecordCallback = OnEventRecord;
        // The session name is copied behind the properties structure
        m_propertiesSize = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>() + (sessionName.Length + 1) * sizeof(char);
        m_properties = Marshal.AllocHGlobal(m_propertiesSize);

        try
        {
            Win32Error result = StartTrace(out m_sessionHandle, sessionName, InitProperties());
            if (result == Win32Error.ERROR_ALREADY_EXISTS)
            {
                m_logger.Info($"{nameof(EventRealtimeListener)}: Session '{sessionName}' already exists -> Stop and start it again");
                ControlTrace(0, sessionName, InitProperties(), EVENT_TRACE_CONTROL.EVENT_TRACE_CONTROL_STOP);
                result = StartTrace(out m_sessionHandle, sessionName, InitProperties());
            }
            result.ThrowIfFailed($"Failed to start the trace session '{sessionName}'");

            EnableTraceEx2(m_sessionHandle, providerGuid, EVENT_CONTROL_CODE.EVENT_CONTROL_CODE_ENABLE_PROVIDER, level, 0, 0, 0, IntPtr.Zero)
                .ThrowIfFailed($"Failed to enable the provider {providerGuid}");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the session for reading and blocks while it delivers events.
    /// </summary>
    public void ProcessTraces()
    {
        var logFile = new EVENT_TRACE_LOGFILE
        {
            LoggerName = m_sessionName,
            ProcessTraceMode = PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD,
            EventRecordCallback = m_eventRecordCallback
        };

        ulong handle;
        lock (m_lock)
        {
            if (m_disposed)
            {
                return;
            }

            handle = OpenTrace(ref logFile);
            if (handle == INVALID_PROCESSTRACE_HANDLE || handle == INVALID_PROCESSTRACE_HANDLE_32)
            {
                throw new InvalidOperationException($"{Description}: Failed to open the trace session '{m_sessionName}' ({Marshal.GetLastWin32Error()})");
            }
            m_consumerHandle = handle;
        }

        m_logger.Info($"{Description}: Processing events of '{m_sessionName}'");
        Win32Error result = ProcessTrace([handle], 1, IntPtr.Zero, IntPtr.Zero);
        m_logger.Info($"{Description}: Processing events of '{m_sessionName}' ended ({result})");
    }

    /// <summary>
    /// Closes the consumer (ProcessTraces returns) and stops the session.
    /// </summary>
    public void Dispose()
    {
        lock (m_lock)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;

            if (m_consumerHandle != INVALID_PROCESSTRACE_HANDLE)
            {
                CloseTrace(m_consumerHandle);
                m_consumerHandle = INVALID_PROCESSTRACE_HANDLE;
            }

            if (m_sessionHandle != 0)
            {
                ControlTrace(m_sessionHandle, null, InitProperties(), EVENT_TRACE_CONTROL.EVENT_TRACE_CONTROL_STOP);
                m_sessionHandle = 0;
            }

            if (m_properties != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_properties);
                m_properties = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Fills the properties buffer for a real-time session; each start and stop call gets it
    /// freshly, as they write into it.
    /// </summary>
    private IntPtr InitProperties()
    {
        var properties = new EVENT_TRACE_PROPERTIES
        {
            Wnode = new WNODE_HEADER
            {
                BufferSize = (uint)m_propertiesSize,
                Flags = WNODE_FLAG_TRACED_GUID,
                // Time stamps from the query performance counter
                ClientContext = 1
            },
            LogFileMode = EVENT_TRACE_REAL_TIME_MODE,
            LoggerNameOffset = (uint)Marshal.SizeOf<EVENT_TRACE_PROPERTIES>()
        };

        byte[] zero = new byte[m_propertiesSize];
        Marshal.Copy(zero, 0, m_properties, zero.Length);
        Marshal.StructureToPtr(properties, m_properties, false);

        return m_properties;
    }

    private void OnEventRecord(in EVENT_RECORD eventRecord)
    {
        try
        {
            string message;
            if ((eventRecord.EventHeader.Flags & EVENT_HEADER_FLAG_STRING_ONLY) != 0 && eventRecord.UserData != IntPtr.Zero)
            {
                message = Marshal.PtrToStringUni(eventRecord.UserData, eventRecord.UserDataLength / sizeof(char)).TrimEnd('\0');
            }
            else
            {
                message = $"Event {eventRecord.EventHeader.EventDescriptor.Id} ({eventRecord.UserDataLength} bytes of data)";
            }

            RealtimeEvent?.Invoke(this, new EventRealtimeEventArgs((TRACE_LEVEL)eventRecord.EventHeader.EventDescriptor.Level, eventRecord.EventHeader.ProcessId, message));
        }
        catch (Exception ex)
        {
            // An exception must not unwind into ProcessTrace
            m_logger.Error(ex, $"{Description}: Failed to handle an event");
        }
    }
}
