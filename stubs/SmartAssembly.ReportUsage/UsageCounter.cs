// Stand-in for SmartAssembly.ReportUsage (not served here), the usage-telemetry service the
// UpdateTool reports a successful download to. There is no telemetry service to send to, so the
// feature name goes to the process's trace listeners instead.
using System.Diagnostics;

namespace SmartAssembly.ReportUsage;

public static class UsageCounter
{
	/// <summary>Records one use of the named feature.</summary>
	public static void ReportUsage(string featureName)
	{
		Trace.TraceInformation($"Usage reported: {featureName}");
	}
}
