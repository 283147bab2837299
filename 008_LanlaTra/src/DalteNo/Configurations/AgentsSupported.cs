namespace DalteNo.Configurations
{
    /// <summary>
    /// Indicates which Operation Modes use the "agent is supported" check.
    /// </summary>
    public enum AgentsSupported
    {
        /// <summary>
        /// In all Operation Modes always use the check to determing support.
        /// </summary>
        Both = 0,

        /// <summary>
        /// Only use the check in .NET Framework when the agent is installed.
        /// </summary>
        NetFrameworkInstalledOnly = 1,

        /// <summary>
        /// In .NET Framework, regardless of the installation model, use the check.
        /// </summary>
        NetFrameworkOnly = 2,

        /// <summary>
        /// In .NET core, use the check when the agent is installed.
        /// </summary>
        NetCoreOnly = 3
    }
}
