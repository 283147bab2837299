using System.Collections.Generic;

namespace DalteNo.Policy.Protect
{
    /// <summary>
    /// Abstract that must be implemented to provide a collection of Protection rule set collection providers
    /// </summary>
    public interface IProtectSignatureSet
    {
        /// <summary>
        /// Implementations each contribute a set of protect signatures.
        /// </summary>
        IEnumerable<ProtectRule> GetSignatures();
    }
}
