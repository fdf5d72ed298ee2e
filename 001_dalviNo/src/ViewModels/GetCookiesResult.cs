/*
 * Cookie-fetch outcome; Success is 0 and each failure reason is nonzero.
 */
namespace dalviNo.ViewModels
{
    public enum GetCookiesResult : byte
    {
        Success = 0x00,
        Failed_Busy = 0x01,
        Failed_Communication = 0x02,
        Failed_MeetingClosed = 0x03
    }
}
