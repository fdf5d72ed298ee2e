/*
 * Enumerations classifying installer kinds, target platforms and downloadable file items.
 */
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Security.Principal;

namespace UpdateTool
{
	public enum InstallerType
	{
		Unknown,
		MSI,
		NSIS
	}

	public enum PlatformType
	{
		Unknown,
		x86,
		x64,
		/// <summary>
		/// WIN32 and x86 are the same value, as are WIN64 and x64.
		/// </summary>
		WIN32 = x86,
		WIN64 = x64
	}

	public enum FileItemType
	{
		Standalone,
		MSI
	}
}
