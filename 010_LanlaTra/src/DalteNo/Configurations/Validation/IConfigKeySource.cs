/*
 * Supplies known configuration keys with their attributes, plus parent node names.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Validation
{
    public interface IConfigKeySource
    {
        Dictionary<string, ConfigKeyAttribute> GetKeys();

        List<string> GetParentNodeNames();
    }
}
