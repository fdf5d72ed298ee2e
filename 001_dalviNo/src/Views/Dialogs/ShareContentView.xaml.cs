/*
 * Code-behind for the share-content dialog. Besides loading its XAML, it refreshes preview images
 * whenever the source scroll viewer scrolls. It does so by searching its own visual tree for the
 * first SourcesOverview and asking it to update all of its previews.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dalviNo.UserControls;

namespace dalviNo.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ShareContentView.xaml
    /// </summary>
    public partial class ShareContentView : UserControl
    {
        public ShareContentView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Lazy depth-first, pre-order walk: each child is yielded before its descendants. With a
        /// name given, only elements of that name match. A null start yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? depObj, string name = "") where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject? child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T typedObj)
                    {
                        if (string.IsNullOrEmpty(name))
                        {
                            yield return typedObj;
                        }
                        else if ((child as FrameworkElement)!.Name.Equals(name))
                        {
                            yield return typedObj;
                        }
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child, name))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        private void SourceScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // FirstOrDefault stops the walk at the first match; if none exists, the result is null
            // and nothing is refreshed.
            SourcesOverview? sourcesOverview = FindVisualChildren<SourcesOverview>(this).FirstOrDefault();
            sourcesOverview?.UpdateAllPreviewImages(this, null);
        }
    }
}
