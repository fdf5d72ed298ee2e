/*
 * View model for a dialog that offers a meeting link. When the dialog opens, it stores the link
 * and two callbacks taken from the dialog parameters. The copy and share commands pass the link to
 * the matching callback and then close the dialog with OK.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace dalviNo.ViewModels.Dialogs;

public class InviteParticipantsViewModel : DialogViewModelBase
{
    #region Private Fields

    private string m_meetingLink;
    private Action<string> m_copyMeetingLink;
    private Action<string> m_shareMeetingLink;

    #endregion Private Fields

    #region Constructor

    /// <summary>
    /// Marking the constructor obsolete as an error makes any call from code fail to compile. The
    /// XAML design instance can still create it.
    /// </summary>
    [Obsolete("Use only for DesignInstance", true)]
    public InviteParticipantsViewModel() //This is here for the DesignInstance to be able to work. Don't delete!
    {
        DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()); //Just calling this to avoid warning - this constructor should never be used!
    }

    #endregion Constructor

    #region Commands

    /// <summary>
    /// Each get returns a new command. The callback field is read when the command executes, so a
    /// command bound before OnDialogOpened still uses callbacks stored later.
    /// </summary>
    public ICommand CopyMeetingLinkCommand
    {
        get => new DelegateCommand(() => ExecuteClick(m_copyMeetingLink));
    }

    public ICommand ShareMeetingLinkCommand
    {
        get => new DelegateCommand(() => ExecuteClick(m_shareMeetingLink));
    }

    #endregion Commands

    #region Public Methods

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        // Each key is optional. An absent key leaves its field unchanged, which is null on first
        // open.
        if ((parameters != null) && (parameters.Count > 0))
        {
            if (parameters.ContainsKey("Link"))
            {
                m_meetingLink = parameters.GetValue<string>("Link");
            }

            if (parameters.ContainsKey("Copy"))
            {
                m_copyMeetingLink = parameters.GetValue<Action<string>>("Copy");
            }

            if (parameters.ContainsKey("Share"))
            {
                m_shareMeetingLink = parameters.GetValue<Action<string>>("Share");
            }
        }
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// The callback receives the current link and runs before the close request. The close itself
    /// is queued on the dispatcher.
    /// </summary>
    private void ExecuteClick(Action<string> actionToExecute)
    {
        actionToExecute.Invoke(m_meetingLink);

        RaiseRequestClose(new DialogResult(ButtonResult.OK));
    }

    #endregion Private Methods
}
