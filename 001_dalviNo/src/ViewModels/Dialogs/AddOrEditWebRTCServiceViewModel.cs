/*
 * Drives one dialog for both adding a WebRTC service and editing one. The "Service" dialog
 * parameter selects the mode. Every change to Name or Url re-runs validation, which sets the
 * enabled state of the add/save button. Enter or the button calls AddOrSaveService. It either
 * closes the dialog with a new entry or moves focus to the field that needs fixing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Text.RegularExpressions;
using Prism.Commands;
using Prism.Services.Dialogs;
using Resources = dalviNo.Properties.Resources;
using dalviNo.Models.Meetings;

namespace dalviNo.ViewModels.Dialogs;

public partial class AddOrEditWebRTCServiceViewModel : DialogViewModelBase
{
    private bool m_isAddOrSaveServiceEnabled;
    /// <summary>
    /// Source-generated regex, built once per instance and reused by every validation call.
    /// </summary>
    private readonly Regex m_urlRegex = UrlRegex();

    #region Fields

    private string m_message = string.Empty;
    private string m_name = string.Empty;
    private bool m_isNameFocused = true;
    private string m_url = string.Empty;
    private bool m_isUrlFocused = true;
    private string m_buttonText = string.Empty;

    #endregion

    #region Properties

    public string Message
    {
        get => m_message;
        set => SetProperty(ref m_message, value);
    }

    public string Name
    {
        get => m_name;
        set
        {
            SetProperty(ref m_name, value);
            IsAddOrSaveServiceEnabled = ValidateInput();
        }
    }

    public bool IsNameFocused
    {
        get => m_isNameFocused;
        set => SetProperty(ref m_isNameFocused, value);
    }

    public string Url
    {
        get => m_url;
        set
        {
            // The URL is trimmed before it is stored, so surrounding spaces never fail the regex
            // or reach the saved entry.
            SetProperty(ref m_url, value.Trim());
            IsAddOrSaveServiceEnabled = ValidateInput();
        }
    }

    public bool IsUrlFocused
    {
        get => m_isUrlFocused;
        set => SetProperty(ref m_isUrlFocused, value);
    }

    public bool IsAddOrSaveServiceEnabled
    {
        get => m_isAddOrSaveServiceEnabled;
        set => SetProperty(ref m_isAddOrSaveServiceEnabled, value);
    }

    public string ButtonText
    {
        get => m_buttonText;
        set => SetProperty(ref m_buttonText, value);
    }

    #endregion

    #region Constructor

    [Obsolete("Use only for DesignInstance", true)]
    public AddOrEditWebRTCServiceViewModel()
    {
        if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
        {
        }
    }

    #endregion

    #region Dialog Implementation

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        // check if this is an add or edit method
        // if we edit a service, Service is the callers service
        WebRTCServiceEntry service = parameters.GetValue<WebRTCServiceEntry>("Service");
        // An absent or null "Service" parameter means add mode. Otherwise the fields are prefilled
        // from the caller's entry.
        if (service == null)
        {
            Title = Resources.settings__web_conference__webrtc__profile__add_service_button;
            Message = Resources.dialog__webrtc__add_service__subtitle;
            ButtonText = Resources.settings__web_conference__webrtc__profile__add_service_button;
        }
        else
        {   // edit
            Title = Resources.dialog__webrtc__edit_service__title;
            Message = Resources.dialog__webrtc__edit_service__subtitle;
            ButtonText = Resources.common__actions__save;
            // Setting these properties runs validation, so an existing valid entry opens with the
            // save button already enabled.
            Name = service.Name;
            Url = service.Url;
        }

        // Update EnterCommand
        EnterCommand = new DelegateCommand(AddOrSaveService);
    }

    #endregion

    #region Methods

    // checks wether both name and URL are set, and if the URL mathes the regex
    private bool ValidateInput()
    {
        return (!string.IsNullOrEmpty(Name.Trim())) && (!string.IsNullOrEmpty(Url)) && m_urlRegex.Match(Url).Success;
    }

    private void AddOrSaveService()
    {
        // Trimming first turns a whitespace-only name into an empty one, so the focus branch below
        // picks the name field.
        Name = Name.Trim();
        IsAddOrSaveServiceEnabled = ValidateInput();

        if (IsAddOrSaveServiceEnabled)
        {
            RaiseRequestClose(new DialogResult(ButtonResult.OK, new DialogParameters() {
                { "Service", new WebRTCServiceEntry(Name, Url) }
            }));
        }
        else if (string.IsNullOrEmpty(Name))
        {
            // If validation failed and the name is empty, focus goes to the name field first, even
            // if the URL is also invalid.
            IsNameFocused = true;
        }
        else
        {
            IsUrlFocused = true; // set focus on URL only if name is not missing
        }
    }

    // Regex matching a valid URL; can have the http(s) at the start, optional port and optional route components
    [GeneratedRegex(@"^(https?:\/\/)?(www\.)?([a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}(:\d+)?(\/\S*)?$")]
    private static partial Regex UrlRegex();
#endregion
}
