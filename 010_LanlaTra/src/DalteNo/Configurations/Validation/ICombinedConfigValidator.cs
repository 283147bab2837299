/*
 * Validates a whole configuration, yielding any issues it finds.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Validation
{
    public interface ICombinedConfigValidator
    {
        IEnumerable<ConfigIssue> Validate(IConfiguration config);
    }
}
