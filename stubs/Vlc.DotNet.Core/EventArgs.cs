// Stand-in for the media player event arguments of the package Vlc.DotNet.Core (not served here).
using Vlc.DotNet.Core.Interops.Signatures;

namespace Vlc.DotNet.Core;

public class VlcMediaPlayerPlayingEventArgs : EventArgs { }

public class VlcMediaPlayerEndReachedEventArgs : EventArgs { }

public class VlcMediaPlayerEncounteredErrorEventArgs : EventArgs { }

public class VlcMediaPlayerSnapshotTakenEventArgs : EventArgs { }

public class VlcMediaPlayerLogEventArgs : EventArgs
{
	public VlcLogLevel Level { get; }
	public string Message { get; }

	public VlcMediaPlayerLogEventArgs(VlcLogLevel level, string message)
	{
		Level = level;
		Message = message;
	}
}

public class VlcMediaPlayerTimeChangedEventArgs : EventArgs
{
	/// <summary>Playback time in milliseconds</summary>
	public long NewTime { get; init; }
}

/// <summary>Start or end of a recording; the file name comes with the end</summary>
public class VlcMediaPlayerRecordEventArgs : EventArgs
{
	public bool Record { get; init; }
	public string? FileName { get; init; }
}
