/*
 * Outcome of an OAuth call; Success equals OK, and NotAuthenticated and AuthExpired share
 * Unauthorized's value, so those three cannot be told apart.
 */
namespace dalviNo.Models.Meetings;
public enum OAuthCommStatus
{
    OK,
    Unauthorized,
    CommunicationFailed,
    Failed,
    Success = OK,
    NotAuthenticated = Unauthorized,
    AuthExpired = Unauthorized
}
