// Stand-in for VlcMediaPlayer and VlcMedia of the package Vlc.DotNet.Core (not served here;
// host: the libvlc player, including the record calls of the build the project uses). There is
// no libvlc engine here: playing a media fails with a logged error and EncounteredError, nothing
// ever plays, so there is no frame to snapshot, nothing to record and no playback time.
using Vlc.DotNet.Core.Interops.Signatures;

namespace Vlc.DotNet.Core;

/// <summary>A media given to the player</summary>
public class VlcMedia
{
	/// <summary>Zero: without an engine the media is never parsed</summary>
	public TimeSpan Duration => TimeSpan.Zero;

	internal VlcMedia() { }
}

public class VlcMediaPlayer : IDisposable
{
	private VlcMedia? m_media;

#pragma warning disable CS0067 // raised by a playing engine, which this stand-in never has
	public event EventHandler<VlcMediaPlayerPlayingEventArgs>? Playing;
	public event EventHandler<VlcMediaPlayerEndReachedEventArgs>? EndReached;
	public event EventHandler<VlcMediaPlayerSnapshotTakenEventArgs>? SnapshotTaken;
	public event EventHandler<VlcMediaPlayerTimeChangedEventArgs>? TimeChanged;
	public event EventHandler<VlcMediaPlayerRecordEventArgs>? OnRecord;
#pragma warning restore CS0067
	public event EventHandler<VlcMediaPlayerEncounteredErrorEventArgs>? EncounteredError;
	public event EventHandler<VlcMediaPlayerLogEventArgs>? Log;

	public MediaStates State { get; private set; } = MediaStates.NothingSpecial;

	/// <summary>Playback time in milliseconds; 0 as nothing plays</summary>
	public long Time => 0;

	public bool IsPlaying() => State == MediaStates.Playing;

	/// <summary>Opens the media; without an engine it fails, reported on a pool thread as libvlc
	/// reports from its own threads</summary>
	public void Play(string mrl, params string[] options)
	{
		m_media = new VlcMedia();
		State = MediaStates.Opening;
		Task.Run(() =>
		{
			State = MediaStates.Error;
			Log?.Invoke(this, new VlcMediaPlayerLogEventArgs(VlcLogLevel.Error, $"No libvlc engine in this build: cannot play '{mrl}'"));
			EncounteredError?.Invoke(this, new VlcMediaPlayerEncounteredErrorEventArgs());
		});
	}

	public void Stop() => State = MediaStates.Stopped;

	public VlcMedia? GetMedia() => m_media;

	/// <summary>False: there is no video frame to save</summary>
	public bool TakeSnapshot(FileInfo file) => false;

	/// <summary>Starts or stops recording into the directory; false, as nothing plays to record</summary>
	public bool Record(bool record, string? directory = null) => false;

	public void Dispose() => Stop();
}
