namespace DalteNo.Policy.Rasp
{
    using System.Collections.Generic;

    using DalteNo.Policy.Rasp;

    /// <summary>
    /// Interface that defines a set of signatures and everything that is required to RASP attack.
    /// </summary>
    public interface IRaspSignatureSet
    {
        /// <summary>
        /// An enumeration of method signatures that are supported by this RASP extension.
        /// </summary>
        /// <returns>A enumeration of method signatures.</returns>
        IEnumerable<RaspRule> GetSignatures();
    }
}
