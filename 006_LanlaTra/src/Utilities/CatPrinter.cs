/*
 * Prints an ASCII-art banner to the console showing the runtime type, this assembly's version, the
 * configured UI URL and the active mode. Nothing is printed unless the process is interactive and
 * agent.dotnet.enable_cat is set. DisplaySuccess picks a connected or disconnected banner from
 * agent.dotnet.secret.should_connect, and DisplayFailure prints a fixed error banner. Any
 * exception from the console write is swallowed, so it never reaches the caller.
 */
using System.Text;
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Utilities
{
    public class CatPrinter : ICatPrinter
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConsoleWrap _consoleWrap;

        /// <summary>
        /// Assess takes precedence. With assess and protect both enabled the mode is "Assess &amp;
        /// Protect", and protect alone gives "Protect". Inventory is reported only when neither is
        /// on, and "Disabled" otherwise.
        /// </summary>
        private string Mode
        {
            get
            {
                if (_config.GetBoolValue("assess.enable"))
                {
                    return _config.GetBoolValue("protect.enable") ? "Assess & Protect" : "Assess";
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
        /// Uses the version of the assembly that contains this class, formatted by
        /// Version.ToString.
        /// </summary>
        private string Version => typeof(CatPrinter).Assembly.GetName().Version.ToString();

        private string Url => _config.GetStringValue("api.url");

        /// <summary>
        /// Both conditions must hold: a non-interactive process prints nothing, whatever the
        /// setting.
        /// </summary>
        private bool CatEnabled
        {
            get
            {
                return _environmentWrap.UserInteractive
                       && _config.GetBoolValue("agent.dotnet.enable_cat");
            }
        }

        /// <summary>
        /// NetFramework is checked first, so it wins if both flags are true; if neither flag is set
        /// the result is "Unknown".
        /// </summary>
        private string DotNetType
        {
            get
            {
                if (_runtimeUtil.NetFramework)
                {
                    return "Framework";
                }

                return _runtimeUtil.NetCore ? "Core" : "Unknown";
            }
        }

        public CatPrinter(IConfiguration config, IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap, 
            IConsoleWrap consoleWrap)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
            _consoleWrap = consoleWrap;
        }

        public void DisplaySuccess()
        {
            if (!CatEnabled)
            {
                return;
            }
            // The banner is chosen by this setting alone, not by any actual connection result.
            var consoleOutput = _config.GetBoolValue("agent.dotnet.secret.should_connect")
                ? GetConnectedCat()
                : GetDisconnectedCat();

            try
            {
                _consoleWrap.WriteLine(consoleOutput);
            }
            catch
            {
                // pass
            }
        }

        public void DisplayFailure()
        {
            if (!CatEnabled)
            {
                return;
            }

            var consoleOutput = GetGenericErrorCat();

            try
            {
                _consoleWrap.WriteLine(consoleOutput);
            }
            catch
            {
                // pass
            }
        }

        /// <summary>
        /// Only the connected banner shows the UI URL, which is read from api.url each time the
        /// banner is built.
        /// </summary>
        private string GetConnectedCat()
        {
            var builder = new StringBuilder();

            builder.AppendLine("           ___       " + "                      ");
            builder.AppendLine("       _.-|   |          |\\__/,|   (`\\     Telrario .NET " + DotNetType + " Agent " + Version);
            builder.AppendLine("      [   |   |          |o o  |__ _) )    ");
            builder.AppendLine("       `-.|___|        _.( T   )  `  /     Telrario UI: " + Url);
            builder.AppendLine("        .--'-`-.     _((_ `^--' /_<  \\     Mode:        " + Mode);
            builder.AppendLine("      .+|______|__.-||__)`-'(((/  (((/     ");

            return builder.ToString();
        }

        /// <summary>
        /// Mode, version and runtime type are read when the banner is built, so they reflect the
        /// configuration at print time.
        /// </summary>
        private string GetDisconnectedCat()
        {
            var builder = new StringBuilder();

            builder.AppendLine();
            builder.AppendLine("            |\\__/,|   (`\\                 Telrario .NET " + DotNetType + " Agent " + Version);
            builder.AppendLine("          _.|o o  |_   ) )                ");
            builder.AppendLine("      ---(((---(((---------               Mode:         " + Mode);

            return builder.ToString();
        }

        /// <summary>
        /// The error banner shows no mode or URL, only the runtime type, the version and a pointer
        /// to the logs.
        /// </summary>
        private string GetGenericErrorCat()
        {
            var builder = new StringBuilder();

            builder.AppendLine();
            builder.AppendLine("  Zzzz.....     |\\__/,|   (`\\   Telrario .NET " + DotNetType + " Agent " + Version);
            builder.AppendLine("                |_ _  |.--.) )  ");
            builder.AppendLine("                ( T   )     /   Failed to initialize.");
            builder.AppendLine("               (((^_(((/(((_>   ");
            builder.AppendLine("                                Please check the logs for errors.");

            return builder.ToString();
        }
    }
}
