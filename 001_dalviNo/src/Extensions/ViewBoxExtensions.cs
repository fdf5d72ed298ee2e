/*
 * Reports the horizontal or vertical scale a Viewbox applies to its child as a ratio of rendered
 * sizes. It returns NaN without a FrameworkElement child and 1 until layout gives both sizes.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalviNo.Extensions
{
	public static class ViewBoxExtensions
	{
		public static double GetScaleXFactor(this Viewbox viewbox)
		{
			if (viewbox.Child == null || !(viewbox.Child is FrameworkElement))
			{
				return double.NaN;
			}

			var child = viewbox.Child as FrameworkElement;
			if (child != null && viewbox.ActualWidth > 0 && child.ActualWidth > 0)
			{
				// Example: a Viewbox 300 wide over a child 150 wide gives 2.0.
				return viewbox.ActualWidth / child.ActualWidth;
			}

			return 1;
		}

		public static double GetScaleYFactor(this Viewbox viewbox)
		{
			if (viewbox.Child == null || !(viewbox.Child is FrameworkElement))
			{
				return double.NaN;
			}

			var child = viewbox.Child as FrameworkElement;
			if (child != null && viewbox.ActualHeight > 0 && child.ActualHeight > 0)
			{
				return viewbox.ActualHeight / child.ActualHeight;
			}

			return 1;
		}
	}
}
