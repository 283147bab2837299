using DalteNo.Wrappers;

namespace DalteNo.Platform
{
    /// <summary>
    /// The App Service's name from its own settings: WEBSITE_OWNER_NAME "subscription+team-northwebspace"
    /// with REGION_NAME gives "team - region". Null where the settings do not give one.
    /// </summary>
    public class AzureAppServerNameProvider : IAzureAppServerNameProvider
    {
        private readonly IEnvironmentWrap _environmentWrap;

        public AzureAppServerNameProvider(IEnvironmentWrap environmentWrap)
        {
            _environmentWrap = environmentWrap;
        }

        public string GetServerName()
        {
            var ownerName = _environmentWrap.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            var regionName = _environmentWrap.GetEnvironmentVariable("REGION_NAME");
            if (string.IsNullOrEmpty(ownerName))
            {
                return null;
            }

            string[] webspaceNameNoColor = ownerName.Split('+');
            if (webspaceNameNoColor.Length != 2)
            {
                return null;
            }

            ownerName = webspaceNameNoColor[1].Replace("webspace", "");
            int dash = ownerName.IndexOf("-", System.StringComparison.Ordinal);
            if (dash <= 1)
            {
                return null;
            }

            if (string.IsNullOrEmpty(regionName))
            {
                regionName = ownerName.Substring(dash + 1);
            }

            return ownerName.Substring(0, dash) + " - " + regionName;
        }
    }
}
