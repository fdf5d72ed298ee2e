// Stand-in for VlcControl and VlcVideoSourceProvider of the package Vlc.DotNet.Wpf (not served
// here; host: the VLC video surface). The control shows a black surface, as its player never
// renders a frame (see Vlc.DotNet.Core's VlcMediaPlayer). Use in XAML with
// xmlns:vlc="clr-namespace:Vlc.DotNet.Wpf;assembly=Vlc.DotNet.Wpf".
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Vlc.DotNet.Core;

namespace Vlc.DotNet.Wpf;

/// <summary>Creates the control's media player</summary>
public class VlcVideoSourceProvider : IDisposable
{
	public VlcMediaPlayer? MediaPlayer { get; private set; }

	/// <summary>Creates a player with libvlc options such as "--no-osd"; a player made before is disposed</summary>
	/// <param name="vlcLibDirectory">Directory of the libvlc libraries</param>
	public void CreatePlayer(DirectoryInfo vlcLibDirectory, params string[] options)
	{
		MediaPlayer?.Dispose();
		MediaPlayer = new VlcMediaPlayer();
	}

	public void Dispose() => MediaPlayer?.Dispose();
}

/// <summary>The surface a VLC player renders to</summary>
public class VlcControl : UserControl, IDisposable
{
	public VlcVideoSourceProvider SourceProvider { get; } = new();

	public VlcControl() => Background = Brushes.Black;

	public void Dispose() => SourceProvider.Dispose();
}
