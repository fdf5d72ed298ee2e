/*
 * Navigation parameters for a title bar: minimize and maximize commands plus center and right
 * button collections, besides the inherited close command.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using dalviNo.Models.Controls;

namespace dalviNo.ViewParameters
{
    public class TitleBarParameters : ClosableViewParameters
    {
        public ICommand MinimizeCommand;
        public ICommand MaximizeCommand;
        public Collection<LabelLabelItem> CenterButtons;
        public Collection<LabelLabelItem> RightButtons;
    }
}
