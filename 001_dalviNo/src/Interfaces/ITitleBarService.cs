/*
 * Declares the bindable state of a custom title bar: the title, the minimize, maximize and close
 * commands, the maximize state, and the center and right button collections.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using dalviNo.Models.Controls;

namespace dalviNo.Interfaces;
public interface ITitleBarService
{
    string Title { get; set; }
    ICommand MinimizeCommand { get; set; }
    ICommand MaximizeCommand { get; set; }
    ICommand CloseCommand { get; set; }
    bool IsMaximized { get; set; }
    bool IsMaximizeButtonEnabled { get; set; }

    // Define the collection of center buttons
    ObservableCollection<LabelLabelItem> CenterButtons { get; set; }
    LabelLabelItem ActiveCenterButton { get; set; }
    ObservableCollection<LabelLabelItem> RightButtons { get; set; }

    bool AreButtonsEnabled { get; set; }

    /// <summary>
    /// An alternative center button set; ShowCenterButtons and AreButtonsEnabled are separate
    /// switches.
    /// </summary>
    ObservableCollection<LabelLabelItem> AltCenterButtons { get; set; }
    bool ShowCenterButtons { get; set; }
}
