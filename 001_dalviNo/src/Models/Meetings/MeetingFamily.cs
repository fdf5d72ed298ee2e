/*
 * Meeting providers, with None as the default zero value.
 */
namespace dalviNo.Models.Meetings;

public enum MeetingFamily
{
    None,
    Teams, 
    Zoom,
    WebRTC
}
