// Stand-in for the enums in Vlc.DotNet.Core.Interops.Signatures of the package Vlc.DotNet.Core
// (not served here), with libvlc's values.
namespace Vlc.DotNet.Core.Interops.Signatures;

/// <summary>Severity of a libvlc log message</summary>
public enum VlcLogLevel
{
	Error = 4
}

/// <summary>State of a media player</summary>
public enum MediaStates
{
	NothingSpecial = 0,
	Opening = 1,
	Playing = 3,
	Stopped = 5,
	Ended = 6,
	Error = 7
}
