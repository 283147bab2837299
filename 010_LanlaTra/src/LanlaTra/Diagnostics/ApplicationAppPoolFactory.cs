/*
 * Reads the application pool name from the process command line: the token after the first -ap
 * switch, matched case-insensitively, with a quoted name rebuilt from the space-split tokens and
 * its quotes trimmed.
 */
using System.Text;
using System.Linq;
using DalteNo.Wrappers;

namespace LanlaTra.Diagnostics
{
    public interface IApplicationAppPoolFactory
    {
        public string GetApplicationAppPoolName();
    }

    public class ApplicationAppPoolFactory : IApplicationAppPoolFactory
    {
        private readonly IEnvironmentWrap _environment;

        public ApplicationAppPoolFactory(IEnvironmentWrap environment)
        {
            _environment = environment;
        }

        public string GetApplicationAppPoolName()
        {
            // Splitting on single spaces breaks a quoted name into several tokens, which the loop
            // below joins back together.
            var splitCommandLine = _environment.CommandLine.Split(' ');

            var poolIndex = -1;
            for (var index = 0; index < splitCommandLine.Length; index++)
            {
                if (string.Equals(splitCommandLine[index], "-ap", System.StringComparison.OrdinalIgnoreCase))
                {
                    poolIndex = index;
                    break;
                }
            }

            StringBuilder appPoolBuilder = new StringBuilder();
            bool isQuotedName = false;
            if (poolIndex >= 0)
            {
                // Example: w3wp.exe -ap "My Pool" -v gives the tokens "My and Pool"; the first
                // starts a quoted name, the second ends it, and the result is My Pool. An unquoted
                // token stops the loop at once, and with no -ap, or with -ap last, the result is
                // empty.
                for (var valueIndex = poolIndex + 1; valueIndex < splitCommandLine.Length; valueIndex++)
                {
                    if (valueIndex != poolIndex + 1)
                    {
                        appPoolBuilder.Append(' ');
                    }

                    appPoolBuilder.Append(splitCommandLine[valueIndex]);

                    if (splitCommandLine[valueIndex].StartsWith("\""))
                    {
                        isQuotedName = true;
                        if (splitCommandLine[valueIndex].EndsWith("\""))
                        {
                            break;
                        }
                    }
                    else if(splitCommandLine[valueIndex].EndsWith("\"") || !isQuotedName)
                    {
                        break;
                    }
                }
            }

            var appPool = appPoolBuilder.ToString();

            return isQuotedName
                ? appPool.Trim('"')
                : appPool;
        }
    }
}
