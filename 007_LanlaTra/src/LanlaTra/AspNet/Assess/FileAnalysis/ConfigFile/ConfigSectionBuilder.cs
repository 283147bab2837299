using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    /// <summary>
    /// Finds the elements of a section in a configuration document and chains them in document order.
    /// </summary>
    public class ConfigSectionBuilder : IConfigSectionBuilder
    {
        private static readonly Dictionary<SectionName, string> SectionPaths = new Dictionary<SectionName, string>
        {
            { SectionName.Authorization, "system.web/authorization" },
            { SectionName.Compilation, "system.web/compilation" },
            { SectionName.ConnectionStrings, "connectionStrings" },
            { SectionName.CustomBindingSecurity, "system.serviceModel/bindings/customBinding/binding/security" },
            { SectionName.CustomErrors, "system.web/customErrors" },
            { SectionName.CustomHeaders, "system.webServer/httpProtocol/customHeaders" },
            { SectionName.FormsAuthentication, "system.web/authentication/forms" },
            { SectionName.HttpCookies, "system.web/httpCookies" },
            { SectionName.HttpRuntime, "system.web/httpRuntime" },
            { SectionName.Membership, "system.web/membership" },
            { SectionName.Pages, "system.web/pages" },
            { SectionName.RoleManager, "system.web/roleManager" },
            { SectionName.ServiceBehaviors, "system.serviceModel/behaviors/serviceBehaviors" },
            { SectionName.SessionState, "system.web/sessionState" },
            { SectionName.Trace, "system.web/trace" }
        };

        public IConfigSection Build(string filePath, XmlDocument xmlDoc, SectionName sectionName, ITextFileLineParser lineParser, bool isLocation)
        {
            if (xmlDoc == null || !SectionPaths.TryGetValue(sectionName, out var path))
            {
                return null;
            }

            // A full file starts at <configuration>; a location holds what sits under it, and a
            // location whose content starts below system.web is searched without that step.
            var nodes = xmlDoc.SelectNodes((isLocation ? "/" : "/configuration/") + path);
            if (isLocation && nodes.Count == 0 && path.StartsWith("system.web/"))
            {
                nodes = xmlDoc.SelectNodes("/" + path.Substring("system.web/".Length));
            }

            ConfigSection first = null;
            ConfigSection last = null;
            foreach (XmlNode node in nodes)
            {
                var section = new ConfigSection(filePath, node, lineParser);
                if (first == null)
                {
                    first = section;
                }
                else
                {
                    last.NextSection = section;
                }

                last = section;
            }

            return first;
        }
    }
}
