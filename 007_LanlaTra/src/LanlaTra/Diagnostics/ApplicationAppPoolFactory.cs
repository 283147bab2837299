using DalteNo.Wrappers;
using System;
using System.Text;

namespace LanlaTra.Diagnostics
{
    public class ApplicationAppPoolFactory : IApplicationAppPoolFactory
    {
        private readonly IEnvironmentWrap _environment;

        public ApplicationAppPoolFactory(IEnvironmentWrap environment)
        {
            _environment = environment;
        }

        public string GetApplicationAppPoolName()
        {
            // PRE CONDITION: The CommandLine was made valid by the CLR for main.
            // SOURCE: https://github.com/dotnet/corefx/blob/master/src/System.Diagnostics.Process/src/System/Diagnostics/Process.Unix.cs#L591
            string[] commandLineArray = _environment.CommandLine.Split(' ');

            // Returns -1 if the value is not found
            int applicationNameIndex = -1;

            for (int index = 0; index < commandLineArray.Length; index++)
            {
                // Only the first -ap switch counts, and it is matched without regard to case.
                if (String.Equals(commandLineArray[index], "-ap", StringComparison.OrdinalIgnoreCase))
                {
                    applicationNameIndex = index;
                    break;
                }
            }

            // Resolve the application name based on index and return the result
            StringBuilder stringBuilder = new StringBuilder();
            bool quotedArgument = false;
            // When -ap is the last token, start equals the array length and the loop never runs.
            int start = applicationNameIndex + 1;
            switch (applicationNameIndex)
            {
                case -1: // Value option was not found
                    // Leave appPoolName null
                    break;

                default:
                    // Process the value in the next index
                    for (int index = start; index < commandLineArray.Length; index++)
                    {
                        // Puts back the single space that Split removed between the words of a
                        // quoted name.
                        if (index != start)
                        {
                            stringBuilder.Append(' ');
                        }

                        stringBuilder.Append(commandLineArray[index]);

                        // A token opening with a quote starts a multi-word name, so later tokens
                        // keep being joined until one ends with a quote. For example, -ap "My
                        // Pool" -v splits into "My and Pool", which rebuild to "My Pool".
                        if (commandLineArray[index].StartsWith("\""))
                        {
                            quotedArgument = true;

                            if (commandLineArray[index].EndsWith("\""))
                            {
                                // Break from the loop, which is enough for patterns like -ap "MyApp"
                                break;
                            }
                        }
                        else if (commandLineArray[index].EndsWith("\""))
                        {
                            // Break from the loop, because strings such as MyApp" would cause this block to execute
                            break;
                        }
                        else if (!quotedArgument)
                        {
                            // An unquoted value is a single argument
                            break;
                        }
                    }
                    break;
            }

            // This is an empty string, not null, when the switch is absent or has no value after
            // it.
            var appPoolName = stringBuilder.ToString();
            if (quotedArgument)
            {
                // Removes only the outer quotes. Quotes inside the name are kept.
                return appPoolName.Trim(new[] { '\"' });
            }
            return appPoolName;
        }
    }
}
