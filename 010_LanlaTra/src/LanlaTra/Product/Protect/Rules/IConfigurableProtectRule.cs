using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    /// A Protect rule with an id and a mode, read again from the settings by Configure.
    /// </summary>
    public interface IConfigurableProtectRule
    {
        string Id { get; }

        ProtectionMode Mode { get; }

        void Configure();
    }
}
