/*
 * Holds a named WebRTC service URL as a bindable pair; both setters go through Prism's
 * SetProperty, so each change raises a property-changed notification.
 */
using Prism.Mvvm;

namespace dalviNo.Models.Meetings;

public class WebRTCServiceEntry : BindableBase
{
    #region Private fields
    private string m_name = string.Empty;
    private string m_url = string.Empty;
    #endregion

    #region Properties
    public string Name { get => m_name; set => SetProperty(ref m_name, value); }
    public string Url { get => m_url; set => SetProperty(ref m_url, value); }
    #endregion

    #region Constructor
    public WebRTCServiceEntry(string name, string url)
    {
        Name = name;
        Url = url;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Assigns through the properties so bound views see the change; a value equal to the current
    /// one raises no notification.
    /// </summary>
    public void Update(string name, string url)
    {
        Name = name;
        Url = url;
    }
    #endregion
}
