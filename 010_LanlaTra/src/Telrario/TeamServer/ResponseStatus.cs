/*
 * Outcome codes for TeamServer responses, from Failure at 0 to Success at 4.
 */
namespace Telrario.TeamServer
{
    public enum ResponseStatus
    {
        Failure = 0,
        RetryNeeded = 1,
        AppArchived = 2,
        AuthenticationError = 3,
        Success = 4
    }
}
