/*
 * Builds small text-art banners that report the agent's runtime type, assembly version and either
 * its enabled modes or a startup failure, and writes them to the console. Output happens only when
 * the process is not user-interactive and the agent.dotnet.enable_cat setting is on.
 * DisplaySuccess reads a connection flag from configuration to pick between a banner that also
 * shows the api.url value and a shorter one. Console write errors are swallowed, so neither
 * display method throws from the write.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;

namespace DalteNo.Utilities
{
    public class CatPrinter : ICatPrinter
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironment _environment;
        private readonly IConsole _console;

        /// <summary>
        /// Assess is checked first, so assess and protect together give "Assess &amp; Protect". For
        /// example, assess=false, protect=true and inventory=true gives "Protect", because
        /// inventory is checked only when both assess and protect are off.
        /// </summary>
        private string Mode
        {
            get
            {
                if (_config.GetBoolValue("assess.enable"))
                {
                    return _config.GetBoolValue("protect.enable")
                        ? "Assess & Protect"
                        : "Assess";
                }

                if (_config.GetBoolValue("protect.enable"))
                {
                    return "Protect";
                }

                if (_config.GetBoolValue("inventory.enable"))
                {
                    return "Inventory";
                }

                return "Disabled";
            }
        }

        /// <summary>
        /// Read from this class's assembly metadata each time the property is used.
        /// </summary>
        private string Version => typeof(CatPrinter).Assembly.GetName().Version.ToString();

        private string Url => _config.GetStringValue("api.url");

        /// <summary>
        /// Both conditions must hold, so an interactive session prints nothing even when the
        /// setting is on.
        /// </summary>
        private bool CatEnabled => !_environment.UserInteractive &&
            _config.GetBoolValue("agent.dotnet.enable_cat");

        private string DotNetType
        {
            get
            {
                // Framework is checked before Core, so it wins if both report true.
                if (_runtimeUtil.NetFramework) return "Framework";
                if (_runtimeUtil.NetCore) return "Core";
                return "Unknown";
            }
        }

        public CatPrinter(IConfiguration config, IRuntimeUtil runtimeUtil, IEnvironment environment,
            IConsole console)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _environment = environment;
            _console = console;
        }

        public void DisplaySuccess()
        {
            if (CatEnabled)
            {
                // Only the connected banner includes the configured URL. Both success banners show
                // Mode.
                var catString = _config.GetBoolValue("agent.dotnet.secret.should_connect")
                    ? GetConnectedCat()
                    : GetDisconnectedCat();

                // An empty catch keeps a console failure from escaping the caller.
                try
                {
                    _console.WriteLine(catString);
                }
                catch
                {
                }
            }
        }

        public void DisplayFailure()
        {
            if (CatEnabled)
            {
                // The failure banner uses only the runtime type and version, not Mode or Url.
                var catString = GetGenericErrorCat();

                try
                {
                    _console.WriteLine(catString);
                }
                catch
                {
                }
            }
        }

        private string GetConnectedCat()
        {
            var catBuilder = new System.Text.StringBuilder();
            catBuilder.AppendLine(@"           ___                             ");
            catBuilder.AppendLine(@"       _.-|   |          |\__/,|   (`\     Telrario .NET " + DotNetType + " Agent " + Version);
            catBuilder.AppendLine(@"      [   |   |          |o o  |__ _) )    ");
            catBuilder.AppendLine(
                $"       `-.|___|        _.( T   )  `  /     Telrario UI: {Url}");
            // In this non-verbatim interpolated string, "\\" yields one backslash, matching the
            // art in the verbatim lines.
            catBuilder.AppendLine(
                $"        .--'-`-.     _((_ `^--' /_<  \\     Mode:        {Mode}");
            catBuilder.AppendLine("      .+|______|__.-||__)`-'(((/  (((/     ");

            return catBuilder.ToString();
        }

        private string GetDisconnectedCat()
        {
            var catBuilder = new System.Text.StringBuilder();
            catBuilder.AppendLine();
            // This string is interpolated but not verbatim, so each doubled backslash prints as
            // one backslash.
            catBuilder.AppendLine($"            |\\__/,|   (`\\                 Telrario .NET {DotNetType} Agent {Version}");
            catBuilder.AppendLine(@"          _.|o o  |_   ) )                ");
            catBuilder.AppendLine("      ---(((---(((---------               " + "Mode:         " + Mode);

            return catBuilder.ToString();
        }

        private string GetGenericErrorCat()
        {
            var catBuilder = new System.Text.StringBuilder();
            catBuilder.AppendLine();
            catBuilder.AppendLine($"  Zzzz.....     |\\__/,|   (`\\   Telrario .NET {DotNetType} Agent {Version}");
            catBuilder.AppendLine(@"                |_ _  |.--.) )  ");
            catBuilder.AppendLine(@"                ( T   )     /   Failed to initialize.");
            catBuilder.AppendLine(@"               (((^_(((/(((_>   ");
            catBuilder.AppendLine("                                Please check the logs for errors.");
            return catBuilder.ToString();
        }
    }
}
