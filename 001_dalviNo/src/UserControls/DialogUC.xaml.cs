/*
 * Wraps dialog content in a control that exposes size, padding, scroll bar visibility and two
 * commands as dependency properties, and ties itself to the dialog's view model and host window.
 * While loaded, it listens to the host window's PreviewKeyDown and turns Escape into
 * ClickToCloseCommand and Enter into EnterCommand. When its DataContext is a DialogViewModelBase
 * with a region name and a region manager, it attaches that manager on a DataContext change and
 * removes the named region on unload. Loaded, DataContextChanged and Unloaded together bound the
 * life of both the key hook and the region.
 */
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalviNo.Helper;
using dalviNo.ViewModels.Dialogs;

namespace dalviNo.UserControls {
    /// <summary>
    /// Interaction logic for DialogUC.xaml
    /// </summary>
    public partial class DialogUC : UserControl {
        /// <summary>
        /// These Width and Height properties are registered on DialogUC and hide the inherited
        /// members of the same name in C#. With no metadata they default to 0, and Padding defaults
        /// to 24 on every side.
        /// </summary>
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(nameof(Width), typeof(double), typeof(DialogUC));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register(nameof(Height), typeof(double), typeof(DialogUC));
        public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register(nameof(Padding), typeof(Thickness), typeof(DialogUC), new PropertyMetadata(new Thickness(24.0)));

        public static readonly DependencyProperty ClickToCloseCommandProperty = DependencyProperty.Register(nameof(ClickToCloseCommand), typeof(ICommand), typeof(DialogUC));
        public static readonly DependencyProperty EnterCommandProperty = DependencyProperty.Register(nameof(EnterCommand), typeof(ICommand), typeof(DialogUC));

        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = DependencyProperty.Register(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(DialogUC));
        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.Register(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(DialogUC));

        public double Width {
            get => (double)GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }

        public double Height {
            get => (double)GetValue(HeightProperty);
            set => SetValue(HeightProperty, value);
        }

        public Thickness Padding {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        public ICommand ClickToCloseCommand {
            get => (ICommand)GetValue(ClickToCloseCommandProperty);
            set => SetValue(ClickToCloseCommandProperty, value);
        }

        public ICommand EnterCommand {
            get => (ICommand)GetValue(EnterCommandProperty);
            set => SetValue(EnterCommandProperty, value);
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility {
            get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty);
            set => SetValue(HorizontalScrollBarVisibilityProperty, value);
        }

        public ScrollBarVisibility VerticalScrollBarVisibility {
            get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
            set => SetValue(VerticalScrollBarVisibilityProperty, value);
        }

        /// <summary>
        /// The window whose PreviewKeyDown is currently hooked, kept so that the handler can later
        /// be removed from that same window.
        /// </summary>
        private Window m_hostWindow;

        public DialogUC() {
            InitializeComponent();

            DataContextChanged += DialogUC_DataContextChanged;

            Loaded += DialogUC_Loaded;
            Unloaded += DialogUC_Unloaded;
        }

        /// <summary>
        /// Loaded can fire more than once, so the handler on the previous window is removed before
        /// the current one is hooked; otherwise one key press would run a command twice. GetWindow
        /// returns null when the control is not in a window, and then nothing is hooked.
        /// </summary>
        void DialogUC_Loaded(object sender, RoutedEventArgs e) {
            Window dialogWindow = Window.GetWindow(this);

            if (m_hostWindow != null) {
                m_hostWindow.PreviewKeyDown -= PreviewKeyDownHandler;
            }
            m_hostWindow = dialogWindow;

            if (dialogWindow != null) {
                dialogWindow.PreviewKeyDown += PreviewKeyDownHandler;
            }
        }

        /// <summary>
        /// Escape and Enter are acted on only when the matching command is set and CanExecute with
        /// a null parameter returns true. Marking the event handled then stops the key from being
        /// routed further, and any other key passes through untouched.
        /// </summary>
        private void PreviewKeyDownHandler(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape && ClickToCloseCommand != null && ClickToCloseCommand.CanExecute(default)) {
                ClickToCloseCommand.Execute(default);
                e.Handled = true;
            } else if (e.Key == Key.Enter && EnterCommand != null && EnterCommand.CanExecute(default)) {
                EnterCommand.Execute(default);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Prism looks up the attached RegionManager for regions inside this control, so attaching
        /// the view model's manager here makes those regions register with it. A view model of
        /// another type, or one with an empty RegionName or no manager, leaves the control
        /// unchanged.
        /// </summary>
        void DialogUC_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            var vm = DataContext as DialogViewModelBase;

            if (vm != null && !string.IsNullOrEmpty(vm.RegionName) && vm.RegionManager != null) {
                RegionManager.SetRegionManager(this, vm.RegionManager);
            }
        }

        /// <summary>
        /// Unhooks the key handler and clears the field, then removes the view model's region under
        /// the same conditions used when attaching it.
        /// </summary>
        void DialogUC_Unloaded(object sender, RoutedEventArgs e) {
            if (m_hostWindow != null) {
                m_hostWindow.PreviewKeyDown -= PreviewKeyDownHandler;
                m_hostWindow = null;
            }
            var vm = DataContext as DialogViewModelBase;

            if (vm != null && !string.IsNullOrEmpty(vm.RegionName) && vm.RegionManager != null) {
                PrismRegionHelper.RemoveRegion(vm.RegionManager, vm.RegionName);
            }
        }
    }
}
