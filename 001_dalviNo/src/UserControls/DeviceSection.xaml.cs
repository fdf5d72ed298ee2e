/*
 * Defines the bindable surface of a collapsible device list section: a host sets the device
 * collection, header, sort key, loading and collapse flags, and the commands for favorite toggles,
 * manual-registration toggles and mouse down/up, and the XAML reads them from these dependency
 * properties. SortBy is the one property with a side effect. Its change callback builds a single
 * ascending sort description and applies it directly to the DeviceList items view. Collapsing is
 * driven internally by a command that flips IsSectionCollapsed, and mouse wheel previews are
 * passed on to a shared helper.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using dalviNo.Helper;
using dalviNo.Models;

namespace dalviNo.UserControls
{
    public partial class DeviceSection
    {
        /// <summary>
        /// Registered without metadata, so Devices starts as null until a host binds or sets it.
        /// </summary>
        public static readonly DependencyProperty DevicesProperty =
            DependencyProperty.Register("Devices", typeof(IEnumerable<Device>), typeof(DeviceSection));
        public IEnumerable<Device> Devices
        {
            get => (IEnumerable<Device>)GetValue(DevicesProperty);
            set => SetValue(DevicesProperty, value);
        }

        public static readonly DependencyProperty SectionHeaderProperty =
            DependencyProperty.Register("SectionHeader", typeof(string), typeof(DeviceSection));
        public string SectionHeader
        {
            get => (string)GetValue(SectionHeaderProperty);
            set => SetValue(SectionHeaderProperty, value);
        }

        /// <summary>
        /// Defaults to false, so a new section starts not collapsed;
        /// ToggleIsSectionCollapsedCommand is the internal way to flip it.
        /// </summary>
        public static readonly DependencyProperty IsSectionCollapsedProperty =
            DependencyProperty.Register("IsSectionCollapsed", typeof(bool), typeof(DeviceSection), new PropertyMetadata(false));
        public bool IsSectionCollapsed
        {
            get => (bool)GetValue(IsSectionCollapsedProperty);
            set => SetValue(IsSectionCollapsedProperty, value);
        }

        public static readonly DependencyProperty DisableKeyboardNavigationProperty =
            DependencyProperty.Register("DisableKeyboardNavigation", typeof(bool), typeof(DeviceSection), new PropertyMetadata(false));
        public bool DisableKeyboardNavigation
        {
            get => (bool)GetValue(DisableKeyboardNavigationProperty);
            set => SetValue(DisableKeyboardNavigationProperty, value);
        }

        /// <summary>
        /// WPF calls OnSortByChanged only when the effective value actually changes, so assigning
        /// the same key again does not rebuild the sort.
        /// </summary>
        public static readonly DependencyProperty SortByProperty =
            DependencyProperty.Register("SortBy", typeof(string), typeof(DeviceSection), new PropertyMetadata(null, OnSortByChanged));
        public string SortBy
        {
            get => (string)GetValue(SortByProperty);
            set => SetValue(SortByProperty, value);
        }

        /// <summary>
        /// Holds the sort most recently built by OnSortByChanged. It is null until SortBy is first
        /// set, and each change replaces it with a new collection rather than modifying it.
        /// </summary>
        public ObservableCollection<SortDescription> SortDescriptions { get; private set; }

        public static readonly DependencyProperty FavoriteDeviceToggleCommandProperty =
            DependencyProperty.Register("FavoriteDeviceToggleCommand", typeof(ICommand), typeof(DeviceSection));
        public ICommand FavoriteDeviceToggleCommand
        {
            get => (ICommand)GetValue(FavoriteDeviceToggleCommandProperty);
            set => SetValue(FavoriteDeviceToggleCommandProperty, value);
        }

        public static readonly DependencyProperty ManuallyRegisteredDeviceToggleCommandProperty =
            DependencyProperty.Register("ManuallyRegisteredDeviceToggleCommand", typeof(ICommand), typeof(DeviceSection));
        public ICommand ManuallyRegisteredDeviceToggleCommand
        {
            get => (ICommand)GetValue(ManuallyRegisteredDeviceToggleCommandProperty);
            set => SetValue(ManuallyRegisteredDeviceToggleCommandProperty, value);
        }

        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register("IsLoading", typeof(bool), typeof(DeviceSection), new PropertyMetadata(false));
        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        /// <summary>
        /// Unlike the other boolean flags of this control, this one defaults to true.
        /// </summary>
        public static readonly DependencyProperty IsCollapseVisibleProperty =
            DependencyProperty.Register("IsCollapseVisible", typeof(bool), typeof(DeviceSection), new PropertyMetadata(true));
        public bool IsCollapseVisible
        {
            get => (bool)GetValue(IsCollapseVisibleProperty);
            set => SetValue(IsCollapseVisibleProperty, value);
        }

        public static readonly DependencyProperty MouseDownCommandProperty =
            DependencyProperty.Register("MouseDownCommand", typeof(ICommand), typeof(DeviceSection));
        public ICommand MouseDownCommand
        {
            get => (ICommand)GetValue(MouseDownCommandProperty);
            set => SetValue(MouseDownCommandProperty, value);
        }

        public static readonly DependencyProperty MouseUpCommandProperty =
           DependencyProperty.Register("MouseUpCommand", typeof(ICommand), typeof(DeviceSection));
        public ICommand MouseUpCommand
        {
            get => (ICommand)GetValue(MouseUpCommandProperty);
            set => SetValue(MouseUpCommandProperty, value);
        }

        /// <summary>
        /// Callers can only read this command; executing it flips IsSectionCollapsed.
        /// </summary>
        public ICommand ToggleIsSectionCollapsedCommand { get; private set; }

        public DeviceSection()
        {
            // The command is assigned before InitializeComponent, so it already exists when the
            // XAML is loaded and its bindings are first read.
            ToggleIsSectionCollapsedCommand = new Prism.Commands.DelegateCommand(ToggleIsSectionCollapsed);

            InitializeComponent();
        }

        /// <summary>
        /// WPF invokes this static callback after SortBy changes, passing the instance whose value
        /// changed as d; the cast holds because the property is registered on this type.
        /// </summary>
        private static void OnSortByChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (DeviceSection)d;
            control.SortDescriptions = new ObservableCollection<SortDescription>
            {
                new SortDescription
                {
                    PropertyName = control.SortBy,
                    Direction = ListSortDirection.Ascending
                }
            };
            // Clearing first keeps exactly one sort key on the list view: switching SortBy from A
            // to B leaves only B ascending, rather than sorting by A and then B. DeviceList must
            // already exist, which is true once the constructor's InitializeComponent has run.
            control.DeviceList.Items.SortDescriptions.Clear();
            control.DeviceList.Items.SortDescriptions.Add(control.SortDescriptions[0]);
        }

        private void ToggleIsSectionCollapsed()
        {
            IsSectionCollapsed = !IsSectionCollapsed;
        }

        /// <summary>
        /// Forwards the preview wheel event, together with this control's MouseWheelEvent routed
        /// event, to EventHelper.PreviewMouseWheelDelegation.
        /// </summary>
        private void PreviewMouseWheelDelegation(object sender, MouseWheelEventArgs e)
        {
            EventHelper.PreviewMouseWheelDelegation(sender, e, MouseWheelEvent);
        }
    }
}
