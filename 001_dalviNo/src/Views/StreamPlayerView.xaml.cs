/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup.
 */
using dalviNo.Services;
using System.Windows;
using System.Windows.Controls;
using Vlc.DotNet.Wpf;

namespace dalviNo.Views
{
    public partial class StreamPlayerView : UserControl
    {
        public StreamPlayerView()
        {
            // Builds the XAML-declared elements.
            InitializeComponent();
        }
    }
}
