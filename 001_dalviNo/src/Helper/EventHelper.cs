using System.Windows;
using System.Windows.Input;

namespace dalviNo.Helper
{
    public class EventHelper
    {
        /// <summary>
        /// Marks the wheel event handled and raises it again on the logical parent, so an inner
        /// control passes scrolling outward instead of using it; sender must be a FrameworkElement
        /// or the cast throws.
        /// </summary>
        public static void PreviewMouseWheelDelegation(object sender, MouseWheelEventArgs e, RoutedEvent mouseWheelEvent)
        {
            if (!e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = mouseWheelEvent,
                    Source = sender,
                };
                var parent = ((FrameworkElement)sender).Parent as UIElement;
                parent?.RaiseEvent(eventArg);
            }
        }
    }
}
