/*
 * Describes one window that can be offered for sharing, as a Prism bindable object whose setters
 * raise change notifications through SetProperty. Update copies another instance into this one
 * property by property. Existing bindings therefore stay attached to the same object, and only
 * values that differ raise notifications. AspectRatio is worked out from Image on every read
 * rather than stored.
 */
using System.Diagnostics;
using System.Windows.Media;
using Prism.Mvvm;
using dalviNo.Models.RallaRen;
using dalviNo.Models.RallaRen.WindowTypes;

namespace dalviNo.Models.Meetings
{
    /// <summary>
    /// The nq specifier drops the quotes around each value in the debugger's one-line view.
    /// </summary>
    [DebuggerDisplay("{Id, nq}, {WindowType, nq}, AspectRatio={AspectRatio, nq}, IsSelected={IsSelected, nq}, " +
                     "IsVisible={IsVisible, nq}")]
    public class ShareableWindow : BindableBase
    {
        /// <summary>
        /// Stored as a byte, so ids range from 0 to 255.
        /// </summary>
        private byte m_id;
        private WindowType m_windowType;
        private double m_windowHeight;
        private double m_windowWidth;
        private ImageSource m_image;
        private bool m_isSharedOverWebRTC;
        private bool m_isSelected;
        private bool m_isVisible;
        private bool m_isWindowTypeIconActive;
        private bool m_isWindowSharingActive;
        private string m_title;

        public byte Id
        {
            get { return m_id; }
            set { SetProperty(ref m_id, value); }
        }
        public WindowType WindowType
        {
            get { return m_windowType; }
            set { SetProperty(ref m_windowType, value); }
        }
        public double WindowHeight
        {
            get { return m_windowHeight; }
            set { SetProperty(ref m_windowHeight, value); }
        }
        public double WindowWidth
        {
            get { return m_windowWidth; }
            set { SetProperty(ref m_windowWidth, value); }
        }
        public ImageSource Image
        {
            get { return m_image; }
            set { SetProperty(ref m_image, value); }
        }
        public bool IsSharedOverWebRTC
        {
            get { return m_isSharedOverWebRTC; }
            set { SetProperty(ref m_isSharedOverWebRTC, value); }
        }
        /// <summary>
        /// Example: an image 1600 wide and 900 high gives about 1.78, and no image gives 0.0; a
        /// zero height yields infinity, or NaN if the width is also zero, since this is double
        /// division. The property raises no change notification of its own.
        /// </summary>
        public double AspectRatio
        {
            get { return Image == null ? 0.0 : Image.Width / Image.Height; }
        }
        public bool IsSelected
        {
            get { return m_isSelected; }
            set { SetProperty(ref m_isSelected, value); }
        }
        public bool IsVisible
        {
            get { return m_isVisible; }
            set { SetProperty(ref m_isVisible, value); }
        }
        public bool IsWindowTypeIconActive
        {
            get { return m_isWindowTypeIconActive; }
            set { SetProperty(ref m_isWindowTypeIconActive, value); }
        }
        public bool IsWindowSharingActive
        {
            get { return m_isWindowSharingActive; }
            set { SetProperty(ref m_isWindowSharingActive, value); }
        }
        public string Title
        {
            get { return m_title; }
            set { SetProperty(ref m_title, value); }
        }

        /// <summary>
        /// Copies references as they are, so both objects share the same ImageSource afterwards; a
        /// null newWndData throws on the first read.
        /// </summary>
        public void Update(ShareableWindow newWndData)
        {
            Id = newWndData.Id;
            WindowType = newWndData.WindowType;
            WindowHeight = newWndData.WindowHeight;
            WindowWidth = newWndData.WindowWidth;
            Image = newWndData.Image;
            IsSharedOverWebRTC = newWndData.IsSharedOverWebRTC;
            IsSelected = newWndData.IsSelected;
            IsVisible = newWndData.IsVisible;
            IsWindowTypeIconActive = newWndData.IsWindowTypeIconActive;
            IsWindowSharingActive = newWndData.IsWindowSharingActive;
            Title = newWndData.Title;
        }
    }
}
