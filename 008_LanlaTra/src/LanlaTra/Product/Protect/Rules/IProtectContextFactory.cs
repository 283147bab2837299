/*
 * Builds a protect context from the remote IP and the list of forwarded IPs.
 */
namespace LanlaTra.Product.Protect.Rules
{
    public interface IProtectContextFactory
    {
        IProtectContext Create(string remoteIp, string[] forwardedIps);
    }
}
