/*
 * Keeps a nullable bool attached property, two-way by default, in step with keyboard focus on a
 * FrameworkElement. When the value becomes true, focus is requested through the current
 * dispatcher's queue rather than at once. The element's GotFocus and LostFocus events then write
 * true or false back, so a bound source sees focus changes made by the user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using dalviNo.UserControls;

namespace dalviNo.AttachedProperties {

	public static class FocusExtension {

		public static readonly DependencyProperty IsFocusedProperty = DependencyProperty.RegisterAttached(
			"IsFocused",
			typeof(bool?),
			typeof(FocusExtension),
			new FrameworkPropertyMetadata() {
				BindsTwoWayByDefault = true,
				PropertyChangedCallback = OnIsFocusedPropertyChanged
			});

		public static bool? GetIsFocused(DependencyObject obj) {

			if (obj == null) {
				throw new ArgumentNullException("obj");
			}

			return (bool?)obj.GetValue(IsFocusedProperty);
		}

		public static void SetIsFocused(DependencyObject obj, bool? value) {

			if (obj == null) {
				throw new ArgumentNullException("obj");
			}

			obj.SetValue(IsFocusedProperty, value);
		}

		private static void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {

			if (d is FrameworkElement fe) {
				// Handlers are added only when the old value was null, which is the first time the
				// property leaves its null default, so later true and false toggles do not add
				// them again.
				if (e.OldValue == null) {
					fe.GotFocus += FrameworkElement_GotFocus;
					fe.LostFocus += FrameworkElement_LostFocus;
				}

				if (e.NewValue != null && (bool)e.NewValue) {
					Dispatcher.CurrentDispatcher.BeginInvoke(
						new Action(() => {
							// A WatermarkTextBox with SelectAll set gets its whole text selected
							// before it is focused; any other element is only focused.
							if (fe is WatermarkTextBox textBox && textBox.SelectAll) {
								textBox.SelectionStart = 0;
								textBox.SelectionLength = textBox.Text.Length;
								textBox.Focus();
							} else {
								fe.Focus();
							}
						})
					);
				}
			}
		}

		private static void FrameworkElement_GotFocus(object sender, RoutedEventArgs e) {
			((FrameworkElement)sender).SetValue(IsFocusedProperty, true);
		}

		private static void FrameworkElement_LostFocus(object sender, RoutedEventArgs e) {
			((FrameworkElement)sender).SetValue(IsFocusedProperty, false);
		}

	}

}
