/*
 * ContentControl that adds a bindable Command property with no default, so markup can attach a
 * command to each ring item.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace dalviNo.WpfButtonRings
{
    public class ButtonRingItem : ContentControl
    {
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register
        (
            "Command", typeof(ICommand), typeof(ButtonRingItem)
        );
    }
}
