namespace DalteNo.Product.Protect
{
    /// <summary>
    /// Whether this machine takes part in the AgentLib experiment (written from its implementer,
    /// AgentLibExperiment).
    /// </summary>
    public interface IAgentLibExperiment
    {
        ulong HashValue { get; }

        bool IsEnabled { get; }
    }
}
