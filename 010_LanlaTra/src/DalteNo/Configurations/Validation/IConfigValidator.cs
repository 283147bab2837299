/*
 * Validates a list of settings from a named source and returns the issues found;
 * checkGlobalSettings defaults to false.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Utilities;
 
namespace DalteNo.Configurations.Validation
{
    public interface IConfigValidator
    {
        List<ConfigIssue> Validate(
            List<ConfigSetting> settings,
            string source,
            bool checkGlobalSettings = false);
    }
}
