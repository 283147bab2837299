namespace GalveLor.ServerConfig
{
    using System;
    using System.IO;

    using DalteNo.Logs;

    /// <summary>
    /// Reads the server-wide applicationHost.config once, at construction, and keeps its path and
    /// parsed custom headers. A missing, unreadable or malformed file still yields a usable object.
    /// </summary>
    public class ApplicationHostWrapper : IApplicationHostConfig
    {
        #region Public Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationHostWrapper"/> class.
        /// </summary>
        public ApplicationHostWrapper()
        {
            // Resolves to the system folder's inetsrv\config\applicationHost.config, so the result
            // depends on the process's bitness and the machine's system directory.
            var applicationHostPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"inetsrv",
                "config",
                "applicationHost.config");
            this.FilePath = applicationHostPath;

            var xmlText = ReadApplicationHostFile(this.FilePath);

            try
            {
                this.CustomHeaders = CustomHeadersParser.ParseXmlIntoCustomHeaders(xmlText);
            }
            catch (Exception e)
            {
                // On a parse failure, an empty collection keeps CustomHeaders non-null for
                // callers, who then see no effective headers.
                this.CustomHeaders = new CustomHeadersCollection(string.Empty);
                Logging.LogError("Error parsing custom headers:" + e.Message + ". Stack:" + e.StackTrace + ".");
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the custom headers for the application host config file, that pertain to every web application on
        /// the server.
        /// </summary>
        public CustomHeadersCollection CustomHeaders { get; }

        /// <summary>
        /// Gets the file path to the config file.
        /// </summary>
        public string FilePath { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null when the file is missing or cannot be read. The parser treats a null or
        /// empty string as a document with no headers.
        /// </summary>
        private static string ReadApplicationHostFile(string filePath)
        {
            var fileExists = File.Exists(filePath);
            if (!fileExists)
            {
                Logging.LogWarning($"Could not find applicationHost.config at path [{filePath}]");
                return null;
            }

            try
            {
                return File.ReadAllText(filePath);
            }
            catch (Exception e)
            {
                Logging.LogError($"Unhandled exception reading applicationHost.config from [{filePath}]: {e}");
            }

            return null;
        }

        #endregion
    }
}
