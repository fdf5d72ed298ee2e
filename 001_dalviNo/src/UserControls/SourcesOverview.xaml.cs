/*
 * Shows capture sources in a list and keeps each preview image current. Screen and virtual screen
 * sources get their stored screenshot as the image source. Window sources on a DWM-enabled system
 * instead get a live DWM thumbnail drawn over their image placeholder. That thumbnail is
 * registered once against the host window when the image loads, then placed and clipped vertically
 * to a tagged ScrollViewer. UpdateAllPreviewImages is the shared refresh path, called from the
 * image load and unload handlers and from the view model's SourcesChanged event while the control
 * is loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using NLog;
using dalviNo.Interfaces;
using dalviNo.Helper;
using dalviNo.Models.ScreenSharing;
using System.Windows.Controls.Primitives;

namespace dalviNo.UserControls
{
    /// <summary>
    /// Logika interakcji dla klasy SourcesOverview.xaml
    /// </summary>
    public partial class SourcesOverview : ListBox
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The default BindingList is created once in the metadata, so every instance that never
        /// sets Sources shares that same list object.
        /// </summary>
        public static readonly DependencyProperty SourcesProperty = DependencyProperty.Register(nameof(Sources), typeof(BindingList<ICaptureSource>), typeof(SourcesOverview), new PropertyMetadata(new BindingList<ICaptureSource>()));

        public static readonly DependencyProperty ListBoxWidthProperty = DependencyProperty.Register(nameof(ListBoxWidth), typeof(int), typeof(SourcesOverview), new PropertyMetadata(500));

        public static readonly DependencyProperty ListBoxHorizontalContentAlignmentProperty = DependencyProperty.Register(nameof(ListBoxHorizontalContentAlignment), typeof(HorizontalAlignment), typeof(SourcesOverview), new PropertyMetadata(HorizontalAlignment.Center));

        /// <summary>
        /// No default is given, so SelectedSource starts as null, as does LeftDoubleClickCommand
        /// below.
        /// </summary>
        public static readonly DependencyProperty SelectedSourceProperty = DependencyProperty.Register(nameof(SelectedSource), typeof(ICaptureSource), typeof(SourcesOverview));

        public static readonly DependencyProperty LeftDoubleClickCommandProperty = DependencyProperty.Register(nameof(LeftDoubleClickCommand), typeof(ICommand), typeof(SourcesOverview));

        public BindingList<ICaptureSource> Sources
        {
            get { return (BindingList<ICaptureSource>)GetValue(SourcesProperty); }
            set { SetValue(SourcesProperty, value); }
        }

        public int ListBoxWidth
        {
            get { return (int)GetValue(ListBoxWidthProperty); }
            set { SetValue(ListBoxWidthProperty, value); }
        }

        public HorizontalAlignment ListBoxHorizontalContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(ListBoxHorizontalContentAlignmentProperty); }
            set { SetValue(ListBoxHorizontalContentAlignmentProperty, value); }
        }

        public ICaptureSource SelectedSource
        {
            get { return (ICaptureSource)GetValue(SelectedSourceProperty); }
            set { SetValue(SelectedSourceProperty, value); }
        }

        public ICommand LeftDoubleClickCommand
        {
            get { return (ICommand)GetValue(LeftDoubleClickCommandProperty); }
            set { SetValue(LeftDoubleClickCommandProperty, value); }
        }

        public SourcesOverview()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rejestruje miniaturę okna.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="window">Okno.</param>
        /// <param name="hWnd">Hwnd.</param>
        private void RegisterThumbnail(string functionName, WindowSource window, IntPtr hWnd)
        {
            // A non-zero ThumbID marks an existing registration, so a second load of the same item
            // does not register again. On failure ThumbID stays zero and UpdateThumbnail then
            // skips this window.
            if (window.ThumbID == IntPtr.Zero)
            {
                // functionName is used only to name the caller in the log prefix.
                string prefix = nameof(RegisterThumbnail) + " (" + functionName + ", " + window.Title + ", Src: " + window.Hwnd + ")";
                // hWnd is the destination, the window hosting this control; window.Hwnd is the
                // source whose contents are mirrored.
                var status = NativeMethods.DwmRegisterThumbnail(hWnd, window.Hwnd, out IntPtr thumb);
                if (status == NativeMethods.S_OK)
                {
                    window.ThumbID = thumb;
                }
                else
                {
                    LogHelper.OutputWin32Error(m_logger, prefix + ": Failed to register thumbnail relationship", status);
                }
            }
        }

        /// <summary>
        /// Tworzy miniaturę okna.
        /// </summary>
        /// <param name="img">Image placeholdera.</param>
        private void UpdateThumbnail(Image img)
        {
            var window = img.DataContext as WindowSource;
            // Skips non-window items, windows without a registered thumbnail, and calls made
            // before the control is loaded, since every position below is read from the visual
            // tree.
            if (window != null && window.ThumbID != IntPtr.Zero && this.IsLoaded)
            {
                string prefix = nameof(SourcesOverview) + "." + nameof(UpdateThumbnail) + " (" + window.Title + ", Src: " + window.Hwnd + ")";
                // Rozmiar oryginalnej miniatury
                var status = NativeMethods.DwmQueryThumbnailSourceSize(window.ThumbID, out NativeMethods.SIZE size);
                if (status == NativeMethods.S_OK)
                {
                    var dpiinfo = VisualTreeHelper.GetDpi(img);

                    // Rozmiar preview
                    double previewWidth, previewHeight;
                    // Example: a 1920x1080 source gives 1.78, and a 200x150 image gives 1.33.
                    double sourceAspectRatio = (double)size.Width / size.Height;
                    double imgAspectRatio = img.Width / img.Height;
                    // A source wider than the image fills the image width; otherwise it fills the
                    // height. With the example at 100% scaling the first branch runs: width 200,
                    // height 200 / 1.78 = 112.5.
                    if (sourceAspectRatio > imgAspectRatio)
                    {
                        previewWidth = img.Width * dpiinfo.DpiScaleX;
                        previewHeight = img.Width * dpiinfo.DpiScaleY / sourceAspectRatio;
                    }
                    else
                    {
                        previewWidth = img.Height * dpiinfo.DpiScaleX * sourceAspectRatio;
                        previewHeight = img.Height * dpiinfo.DpiScaleY;
                    }

                    // The ancestor is found through logical parents by its Tag, falling back to
                    // this control. All bounds below are measured relative to it.
                    FrameworkElement parentScrollViewerControl = FindParentControlByTag<FrameworkElement>(this, "SourcesContentView") ?? this;
                    var svs = FindVisualChildren<ScrollViewer>(parentScrollViewerControl);
                    // The code expects a ScrollViewer tagged SourcesScrollViewer somewhere below
                    // that element.
                    var sv = svs?.Where(x => x.Tag != null && x.Tag.ToString() == "SourcesScrollViewer").FirstOrDefault();
                    var svBounds = sv.TransformToVisual(parentScrollViewerControl).TransformBounds(new Rect(0, 0, sv.ActualWidth, sv.ActualHeight));
                    // The viewport edges are scaled from device-independent units to pixels, so
                    // they can be compared with the pixel-based destination rectangle.
                    double svTop = svBounds.Top * dpiinfo.DpiScaleY, svBottom = svBounds.Bottom * dpiinfo.DpiScaleY;

                    // Uses the declared Width and Height of the image, not its rendered size.
                    var imgBounds = img.TransformToVisual(parentScrollViewerControl).TransformBounds(new Rect(0, 0, img.Width, img.Height));
                    // The destination is offset by half the preview size from the image's top-left
                    // point, which centres the preview on that point. Example: image at (100, 40)
                    // with a 200x112.5 preview gives Left 100 - 100 = 0 and Top 40 - 56.25 =
                    // -16.25, truncated to -16.
                    var props = new NativeMethods.DwmThumbnailProperties()
                    {
                        dwFlags = NativeMethods.DWM_THUMBNAIL_PROPERTIES_FLAGS.DWM_TNP_VISIBLE
                            | NativeMethods.DWM_THUMBNAIL_PROPERTIES_FLAGS.DWM_TNP_RECTDESTINATION
                            | NativeMethods.DWM_THUMBNAIL_PROPERTIES_FLAGS.DWM_TNP_RECTSOURCE,
                        fSourceClientAreaOnly = true,
                        fVisible = true,
                        rcSource = new NativeMethods.RECT()
                        {
                            Top = 0,
                            Left = 0,
                            Bottom = size.Height,
                            Right = size.Width
                        },
                        rcDestination = new NativeMethods.RECT()
                        {
                            Top = (int)(imgBounds.Top * dpiinfo.DpiScaleY - (previewHeight / 2)),
                            Left = (int)(imgBounds.Left * dpiinfo.DpiScaleX - (previewWidth / 2))
                        }
                    };
                    // Bottom and Right are set after the initializer because they build on the
                    // truncated Top and Left. Example: -16 + 112.5 = 96.5, stored as 96.
                    props.rcDestination.Bottom = (int)(props.rcDestination.Top + previewHeight);
                    props.rcDestination.Right = (int)(props.rcDestination.Left + previewWidth);

                    // Dokonuje przyciecia preview, jezeli wychodzi poza kontrolke scrollviewer
                    if (props.rcDestination.Top >= svBottom ||
                        props.rcDestination.Bottom <= svTop)
                    {
                        // poza kontrolka, preview nie bedzie widoczne
                        props.fVisible = false;
                    }
                    else if (props.rcDestination.Top <= svTop ||
                        props.rcDestination.Bottom >= svBottom)
                    {
                        // Reached only when the preview crosses the top or bottom edge of the
                        // viewport; a preview wholly outside it is hidden above. Only vertical
                        // clipping is done. The uncut source height is kept so both cuts scale
                        // from the full source.
                        int oldSrcHeight = props.rcSource.Bottom - props.rcSource.Top;
                        // Gorne przyciecie
                        if (props.rcDestination.Top <= svTop)
                        {
                            // Wysokosc poddawana przycieciu
                            props.rcDestination.Top = (int)svTop;
                            // This is the destination height that stays visible after moving Top
                            // down to the viewport edge.
                            int heightTopCut = props.rcDestination.Bottom - props.rcDestination.Top;
                            // Drops the matching share of source rows from the top. Example:
                            // source 1080, preview 120, 90 visible gives 1080 - 1080 * 90 / 120 =
                            // 270.
                            props.rcSource.Top = (int)(oldSrcHeight - (oldSrcHeight * heightTopCut / previewHeight));
                        }

                        // Dolne przyciecie
                        if (props.rcDestination.Bottom >= svBottom)
                        {
                            props.rcDestination.Bottom = (int)svBottom;
                            // If the top was also cut, this height is measured from the already
                            // clipped Top.
                            int heightBottomCut = props.rcDestination.Bottom - props.rcDestination.Top;
                            // Keeps the matching share of source rows. Example: 60 of 120 visible
                            // with source 1080 gives Bottom 540.
                            props.rcSource.Bottom = (int)((oldSrcHeight * heightBottomCut) / previewHeight);
                        }
                    }

                    // Przepisuje preview
                    status = NativeMethods.DwmUpdateThumbnailProperties(window.ThumbID, ref props);
                    // Failures are only logged; nothing is thrown to the caller.
                    if (status != NativeMethods.S_OK)
                    {
                        LogHelper.OutputWin32Error(m_logger, prefix + ": Failed to draw thumbnail", status);
                    }
                }
                else
                {
                    // Without the source size no placement can be computed, so the thumbnail is
                    // not updated.
                    LogHelper.OutputWin32Error(m_logger, prefix + ": Failed to get thumbnail size", status);
                }
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily, yielding each match before its
        /// descendants. A non-empty name further requires a matching FrameworkElement.Name.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj, string name = "") where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        if (string.IsNullOrEmpty(name))
                        {
                            yield return (T)child;
                        }
                        else if ((child as FrameworkElement).Name.Equals(name))
                        {
                            yield return (T)child;
                        }
                    }

                    // Recursion also enters matched children, so matches nested inside other
                    // matches are yielded too.
                    foreach (T childOfChild in FindVisualChildren<T>(child, name))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Climbs FrameworkElement.Parent, the logical parent, starting with depObj itself. Returns
        /// the first T whose Tag equals tag, or null when the chain ends or reaches a
        /// non-FrameworkElement.
        /// </summary>
        private static T FindParentControlByTag<T>(DependencyObject depObj, string tag = "") where T : FrameworkElement
        {
            if (depObj != null)
            {
                var el = depObj as T;
                if (el != null && el.Tag != null && el.Tag.Equals(tag))
                {
                    return el;
                }
                else if (depObj is FrameworkElement frameWorkElement && frameWorkElement.Parent != null)
                {
                    return FindParentControlByTag<T>(frameWorkElement.Parent, tag);
                }
            }
            return null;
        }

        /// <summary>
        /// Aktualizuje na nowo obrazy.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void UpdateAllPreviewImages(object sender, EventArgs e)
        {
            // The sequence is lazy, so Count() and the foreach below each walk the whole tree
            // again.
            var images = FindVisualChildren<Image>(this)?.Where(x => x.Tag != null && x.Tag.ToString() == "Screenshot");
            if (images?.Count() > 0)
            {
                foreach (var image in images)
                {
                    // Checked in this order. A null screenshot leaves the image's current source
                    // unchanged.
                    if (image.DataContext is ScreenSource screen && screen.Screenshot != null)
                    {
                        image.Source = screen.Screenshot;
                    }
                    else if (image.DataContext is VirtualScreenSource vscreen && vscreen.Screenshot != null)
                    {
                        image.Source = vscreen.Screenshot;
                    }
                    else if (image.DataContext is WindowSource window)
                    {
                        // DWM windows get the live thumbnail repositioned. Otherwise the window's
                        // screenshot is used when one exists.
                        if (window.IsDWMEnabled())
                        {
                            UpdateThumbnail(image);
                        }
                        else
                        {
                            if (window.Screenshot != null)
                            {
                                image.Source = window.Screenshot;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Evnet dla okna, ustawia image dla windows source.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Screenshot_Loaded(object sender, RoutedEventArgs e)
        {
            // Refreshes every preview first. This image's own thumbnail is drawn below, because
            // its window may not be registered yet.
            this.UpdateAllPreviewImages(this, null);

            if (sender is Image img)
            {
                if (img.DataContext is WindowSource window && window.IsDWMEnabled())
                {
                    // The handle of the HwndSource hosting this control becomes the thumbnail
                    // destination.
                    var wnd = PresentationSource.FromVisual(this) as HwndSource;
                    RegisterThumbnail(nameof(Screenshot_Loaded), window, wnd.Handle);
                    // Must follow registration, since UpdateThumbnail ignores windows whose
                    // ThumbID is still zero.
                    UpdateThumbnail(img);
                }
            }
        }

        /// <summary>
        /// Czysci referencje screenshotu. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Screenshot_Unloaded(object sender, RoutedEventArgs e)
        {
            // Refreshes the remaining previews, whose positions can shift when an item leaves the
            // list.
            this.UpdateAllPreviewImages(this, null);
            if (sender is Image img)
            {
                if (img.Source != null)
                {
                    // Drops the image's reference to the screenshot bitmap.
                    img.Source = null;
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Expects the DataContext to implement ISourcesContentViewModel.
            var vm = this.DataContext as ISourcesContentViewModel;
            vm.SourcesChanged += this.UpdateAllPreviewImages;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as ISourcesContentViewModel;
            // Pairs with the subscription on Loaded, so repeated load and unload cycles do not
            // stack handlers.
            vm.SourcesChanged -= this.UpdateAllPreviewImages;
        }
    }
}
