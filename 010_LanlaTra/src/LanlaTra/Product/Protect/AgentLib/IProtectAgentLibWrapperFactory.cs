namespace LanlaTra.Product.Protect.AgentLib
{
    /// <summary>
    /// Gives the initialized native rules library, when it could be loaded and is enabled.
    /// </summary>
    public interface IProtectAgentLibWrapperFactory
    {
        bool TryCreate(out IProtectAgentLib protectAgentLib);
    }
}
