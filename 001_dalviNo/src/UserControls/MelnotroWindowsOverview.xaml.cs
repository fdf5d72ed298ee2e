/*
 * ListBox subclass that holds settings for a list of shareable windows as dependency properties:
 * the window collection, a width, a horizontal content alignment, the selected window and a
 * command for left double-clicks. The class only declares and stores these values and loads its
 * markup. It registers no change callbacks, so setting any of them runs no code here.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using dalviNo.Models.Meetings;

namespace dalviNo.UserControls
{
    /// <summary>
    /// Interaction logic for MelnotroWindowsOverview.xaml
    /// </summary>
    public partial class MelnotroWindowsOverview : ListBox
    {
        public static readonly DependencyProperty WindowsProperty = DependencyProperty.Register
        (
            "Windows", typeof(BindingList<ShareableWindow>), typeof(MelnotroWindowsOverview),
            new PropertyMetadata(new BindingList<ShareableWindow>())
        );

        public BindingList<ShareableWindow> Windows
        {
            get => (BindingList<ShareableWindow>)GetValue(WindowsProperty);
            set => SetValue(WindowsProperty, value);
        }

        public static readonly DependencyProperty ListBoxWidthProperty = DependencyProperty.Register
        (
            "ListBoxWidth", typeof(int), typeof(MelnotroWindowsOverview),
            new PropertyMetadata(500)
        );

        public int ListBoxWidth
        {
            get => (int)GetValue(ListBoxWidthProperty);
            set => SetValue(ListBoxWidthProperty, value);
        }

        public static readonly DependencyProperty ListBoxHorizontalContentAlignmentProperty = DependencyProperty.Register
        (
            "ListBoxHorizontalContentAlignment", typeof(HorizontalAlignment), typeof(MelnotroWindowsOverview),
            new PropertyMetadata(HorizontalAlignment.Center)
        );

        public HorizontalAlignment ListBoxHorizontalContentAlignment
        {
            get => (HorizontalAlignment)GetValue(ListBoxHorizontalContentAlignmentProperty);
            set => SetValue(ListBoxHorizontalContentAlignmentProperty, value);
        }

        public static readonly DependencyProperty SelectedWindowProperty = DependencyProperty.Register
        (
            nameof(SelectedWindow), typeof(ShareableWindow), typeof(MelnotroWindowsOverview)
        );

        public ShareableWindow SelectedWindow
        {
            get => (ShareableWindow)GetValue(SelectedWindowProperty);
            set => SetValue(SelectedWindowProperty, value);
        }

        /// <summary>
        /// No default is given, so the command is null until assigned; nothing in this class
        /// invokes it.
        /// </summary>
        public static readonly DependencyProperty LeftDoubleClickCommandProperty = DependencyProperty.Register
        (
            "LeftDoubleClickCommand", typeof(ICommand), typeof(MelnotroWindowsOverview)
        );

        public ICommand LeftDoubleClickCommand
        {
            get => (ICommand)GetValue(LeftDoubleClickCommandProperty);
            set => SetValue(LeftDoubleClickCommandProperty, value);
        }

        public MelnotroWindowsOverview()
        {
            InitializeComponent();
        }
    }
}
