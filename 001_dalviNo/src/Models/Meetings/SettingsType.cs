/*
 * Provider settings kinds, numbered from 1.
 */
namespace dalviNo.Models.Meetings;

public enum SettingsType
{
    Zoom = 1, 
    Teams,
    WebRTC
}
