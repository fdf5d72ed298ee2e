// Stand-in for the interface to the virtual graphics adapter driver (WVVirtualGraphicsAdapter,
// the indirect display driver the app installs with DevCon.exe). The driver is a host whose
// control protocol is not part of this tree: the stand-in tells whether the driver is installed
// and keeps the monitors the app asks for, but no monitor reaches Windows, so
// VirtualScreenSource.AddVirtualScreen finds no new screen and reports the failure.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace dalviNo.Models.VirtualScreen;

public class GraphicsAdapterInterface
{
    private static readonly string m_driverFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "UMDF", "WVVirtualGraphicsAdapter.dll");

    private readonly List<VirtualMonitor> m_monitors = new List<VirtualMonitor>();

    public static GraphicsAdapterInterface Instance { get; } = new GraphicsAdapterInterface();

    /// <summary>
    /// True while the driver is installed; read on each access, so a driver installed while the
    /// app runs is seen.
    /// </summary>
    public bool Initialized => File.Exists(m_driverFile);

    /// <summary>
    /// The version of the installed driver, null if it is not installed.
    /// </summary>
    public static FileVersionInfo? GetVersionInfo()
    {
        return File.Exists(m_driverFile) ? FileVersionInfo.GetVersionInfo(m_driverFile) : null;
    }

    public List<VirtualMonitor> GetVirtualMonitorList()
    {
        lock (m_monitors)
        {
            return new List<VirtualMonitor>(m_monitors);
        }
    }

    /// <summary>
    /// Null if the driver is not installed or a monitor with this id exists.
    /// </summary>
    public VirtualMonitor? CreateVirtualMonitor(Guid id, byte[] edid, int width, int height)
    {
        if (!Initialized)
        {
            return null;
        }

        lock (m_monitors)
        {
            if (m_monitors.Exists(monitor => monitor.Id == id))
            {
                return null;
            }

            var monitor = new VirtualMonitor(id, edid, width, height);
            m_monitors.Add(monitor);
            return monitor;
        }
    }

    public bool DestroyVirtualMonitor(VirtualMonitor monitor)
    {
        lock (m_monitors)
        {
            return m_monitors.Remove(monitor);
        }
    }
}
