/*
 * Generic result with Error as 0, so a default value reads as Error.
 */
namespace dalviNo.Models.ScreenSharing
{
    public enum ReturnCodes : int
    {
        Error = 0,
        OK = 1
    }
}
