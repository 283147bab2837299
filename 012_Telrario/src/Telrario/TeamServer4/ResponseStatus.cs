/*
 * Outcome kinds for a server response; Failure is the default zero value.
 */
namespace Telrario.TeamServer4
{
    public enum ResponseStatus
    {
        Failure,
        RetryNeeded,
        AppArchived,
        AuthenticationError,
        Success
    }
}
