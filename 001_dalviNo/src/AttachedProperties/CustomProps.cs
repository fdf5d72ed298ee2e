/*
 * Supplies WPF attached properties and their change callbacks. A list of column or row definitions
 * set on a Grid is copied into the grid on each change, replacing what the grid held before.
 * IsFocused links an element's keyboard focus to a nullable flag in both directions. The first
 * change away from null hooks GotFocus and LostFocus, which write true or false back, and a true
 * value queues a Focus call on the dispatcher. FocusedBorderBrush and IsInvalid have no callbacks
 * and only store their values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using dalviNo.UserControls;

namespace dalviNo.AttachedProperties
{
    public class CustomProps : DependencyObject
    {
        public static readonly DependencyProperty FocusedBorderBrushProperty = DependencyProperty.RegisterAttached("FocusedBorderBrush", typeof(Brush), typeof(CustomProps));

        /// <summary>
        /// Setting a non-null value on an element that is not a Grid makes
        /// OnColumnDefinitionsChanged throw an InvalidCastException at the Grid cast.
        /// </summary>
        public static readonly DependencyProperty ColumnDefinitionsProperty = DependencyProperty.RegisterAttached("ColumnDefinitions", typeof(ColumnDefinitionCollection), typeof(CustomProps), new PropertyMetadata(null, OnColumnDefinitionsChanged));

        public static readonly DependencyProperty RowDefinitionsProperty = DependencyProperty.RegisterAttached("RowDefinitions", typeof(RowDefinitionCollection), typeof(CustomProps), new PropertyMetadata(null, OnRowDefinitionsChanged));

        /// <summary>
        /// Null, the default, means the focus events are not hooked yet, and BindsTwoWayByDefault
        /// lets a plain binding receive the focus changes.
        /// </summary>
        public static readonly DependencyProperty IsFocusedProperty = DependencyProperty.RegisterAttached("IsFocused", typeof(bool?), typeof(CustomProps), new FrameworkPropertyMetadata() { DefaultValue = null, BindsTwoWayByDefault = true, PropertyChangedCallback = OnIsFocusedPropertyChanged });

        public static readonly DependencyProperty IsInvalidProperty = DependencyProperty.RegisterAttached("IsInvalid", typeof(bool), typeof(CustomProps));

        public static Brush GetFocusedBorderBrush(DependencyObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            return (Brush)obj.GetValue(FocusedBorderBrushProperty);
        }

        public static void SetFocusedBorderBrush(DependencyObject obj, Brush value)
        {
            ArgumentNullException.ThrowIfNull(obj);
            obj.SetValue(FocusedBorderBrushProperty, value);
        }

        private static void OnColumnDefinitionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs ev)
        {
            ArgumentNullException.ThrowIfNull(d);
            var grid = (Grid)d;
            var newValue = (ColumnDefinitionCollection)ev.NewValue;
            // Clearing comes before the null check. A grid that held three copied columns and is
            // then set to null ends with zero columns, not the old three.
            grid.ColumnDefinitions.Clear();
            if (newValue is null)
            {
                return;
            }

            // A ColumnDefinition can belong to only one grid, so each grid gets its own copies
            // and one collection instance can be shared between several grids.
            foreach (var item in newValue)
            {
                // Only Width, MinWidth, MaxWidth and SharedSizeGroup are carried over to the copy,
                // and other settings on the source definition are dropped.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = item.Width, MinWidth = item.MinWidth, MaxWidth = item.MaxWidth, SharedSizeGroup = item.SharedSizeGroup });
            }
        }

        public static ColumnDefinitionCollection GetColumnDefinitions(DependencyObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            return (ColumnDefinitionCollection)obj.GetValue(ColumnDefinitionsProperty);
        }

        public static void SetColumnDefinitions(DependencyObject obj, ColumnDefinitionCollection value)
        {
            ArgumentNullException.ThrowIfNull(obj);
            obj.SetValue(ColumnDefinitionsProperty, value);
        }

        private static void OnRowDefinitionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs ev)
        {
            ArgumentNullException.ThrowIfNull(d);
            var grid = (Grid)d;
            var newValue = (RowDefinitionCollection)ev.NewValue;
            grid.RowDefinitions.Clear();
            if (newValue is null)
            {
                return;
            }

            foreach (var item in newValue)
            {
                // Rows follow the same rule as columns: each copy is a new RowDefinition carrying
                // Height, MinHeight, MaxHeight and SharedSizeGroup, and a null value has already
                // cleared the grid above.
                grid.RowDefinitions.Add(new RowDefinition { Height = item.Height, MinHeight = item.MinHeight, MaxHeight = item.MaxHeight, SharedSizeGroup = item.SharedSizeGroup });
            }
        }

        public static RowDefinitionCollection GetRowDefinitions(DependencyObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            return (RowDefinitionCollection)obj.GetValue(RowDefinitionsProperty);
        }

        public static void SetRowDefinitions(DependencyObject obj, RowDefinitionCollection value)
        {
            ArgumentNullException.ThrowIfNull(obj);
            obj.SetValue(RowDefinitionsProperty, value);
        }

        public static bool? GetIsFocused(DependencyObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            return (bool?)obj.GetValue(IsFocusedProperty);
        }

        public static void SetIsFocused(DependencyObject obj, bool? value)
        {
            ArgumentNullException.ThrowIfNull(obj);
            obj.SetValue(IsFocusedProperty, value);
        }

        private static void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement fe)
            {
                // Handlers are added on each change whose old value is null, including the first
                // change from the default, and changes between true and false add none.
                if (e.OldValue == null)
                {
                    fe.GotFocus += FrameworkElement_GotFocus;
                    fe.LostFocus += FrameworkElement_LostFocus;
                }

                if (e.NewValue is not null && (bool)e.NewValue)
                {
                    // BeginInvoke on the current thread's dispatcher moves the Focus call out of
                    // this property-change callback, so it runs after work already queued there.
                    _ = Dispatcher.CurrentDispatcher.BeginInvoke(() =>
                    {
                        if (fe is WatermarkTextBox wtb && wtb.SelectAll)
                        {
                            wtb.SelectionStart = 0;
                            // Selects all text before focusing, so Text "hello" gives start 0 and
                            // length 5, and null text gives length 0.
                            wtb.SelectionLength = wtb.Text?.Length ?? 0;
                            wtb.Focus();
                        }
                        else
                        {
                            fe.Focus();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// GotFocus bubbles, so focus reaching a child also lands here. The sender is the element
        /// the handler was hooked on, and its flag becomes true.
        /// </summary>
        private static void FrameworkElement_GotFocus(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).SetValue(IsFocusedProperty, true);
        }

        /// <summary>
        /// Writes false when focus leaves, which a two-way binding passes on to its source.
        /// </summary>
        private static void FrameworkElement_LostFocus(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).SetValue(IsFocusedProperty, false);
        }

        public static bool GetIsInvalid(DependencyObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            // The cast never meets null, because a bool property registered without metadata
            // defaults to false.
            return (bool)obj.GetValue(IsInvalidProperty);
        }

        public static void SetIsInvalid(DependencyObject obj, bool value)
        {
            ArgumentNullException.ThrowIfNull(obj);
            obj.SetValue(IsInvalidProperty, value);
        }
    }

    /// <summary>
    /// A plain list with no members of its own. Its definitions never join a grid and are only
    /// copied by OnColumnDefinitionsChanged.
    /// </summary>
    public class ColumnDefinitionCollection : List<ColumnDefinition>
    {

    }

    public class RowDefinitionCollection : List<RowDefinition>
    {

    }
}
