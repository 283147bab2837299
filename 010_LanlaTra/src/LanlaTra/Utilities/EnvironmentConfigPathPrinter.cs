using DalteNo.Configurations.Utilities;
using DalteNo.Wrappers;
using System;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Class that prints the Telrario environment configuration path to the console.
    /// </summary>
    public class EnvironmentConfigPathPrinter : IEnvironmentConfigPathPrinter
    {
        private readonly IEnvironmentConfigPathResolver _environmentConfigPathResolver;

        private readonly IConsoleWrap _consoleWrap;

        //This is a class instead of a function of DI because the environment config is loaded on the agent bootup; to make this a service, it would
        //have to be loaded every time it is injected or use a factory, which would have negative performance impacts
        public EnvironmentConfigPathPrinter(
            IEnvironmentConfigPathResolver environmentConfigPathResolver,
            IConsoleWrap consoleWrap)
        {
            _environmentConfigPathResolver = environmentConfigPathResolver;
            _consoleWrap = consoleWrap;
        }

        public void Print()
        {
            // Warns only when a path was configured but the file is absent. When no path is set,
            // nothing is printed, because then there is nothing to find.
            if (_environmentConfigPathResolver.IsEnvironmentConfigPathSet &&
                !_environmentConfigPathResolver.DoesEnvironmentConfigPathExist)
            {
                _consoleWrap.WriteLine($"WARNING: Environment {_environmentConfigPathResolver.EnvironmentConfigLocation} configuration file not found at path '{_environmentConfigPathResolver.EnvironmentConfigPath}'.");
            }
        }
    }
}
