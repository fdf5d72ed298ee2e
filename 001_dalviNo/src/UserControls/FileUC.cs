using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace dalviNo.UserControls
{
    /// <summary>
    /// One entry of the content folder section. Checking or unchecking it runs
    /// ToggleCheckedCommand with the entry and its new state.
    /// </summary>
    public partial class FileUC : UserControl
    {
        /// <summary>
        /// The command parameter of ToggleCheckedCommand.
        /// </summary>
        public class CheckedFileObject
        {
            public FileObject FileObject { get; }
            public bool IsChecked { get; }

            public CheckedFileObject(FileObject fileObject, bool isChecked)
            {
                FileObject = fileObject;
                IsChecked = isChecked;
            }
        }

        public static readonly DependencyProperty FileObjectProperty = DependencyProperty.Register(nameof(FileObject), typeof(FileObject), typeof(FileUC));
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(FileUC),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsCheckedChanged));
        public static readonly DependencyProperty ToggleCheckedCommandProperty = DependencyProperty.Register(nameof(ToggleCheckedCommand), typeof(ICommand), typeof(FileUC));

        public FileObject FileObject
        {
            get => (FileObject)GetValue(FileObjectProperty);
            set => SetValue(FileObjectProperty, value);
        }

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public ICommand ToggleCheckedCommand
        {
            get => (ICommand)GetValue(ToggleCheckedCommandProperty);
            set => SetValue(ToggleCheckedCommandProperty, value);
        }

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var fileUC = (FileUC)d;
            var parameter = new CheckedFileObject(fileUC.FileObject, (bool)e.NewValue);
            if (fileUC.FileObject != null && fileUC.ToggleCheckedCommand?.CanExecute(parameter) == true)
            {
                fileUC.ToggleCheckedCommand.Execute(parameter);
            }
        }
    }
}
