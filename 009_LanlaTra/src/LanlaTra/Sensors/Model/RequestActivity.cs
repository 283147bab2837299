/*
 * Collects what was observed during one request: its method and URL, the technologies and
 * web-service, LDAP and database components it touched, supplemental data, possible security
 * controls and the web framework. Each collection is a concurrent dictionary, and the byte-valued
 * ones serve as sets, so several threads can add to the same activity. Adding the same key again
 * leaves a single entry, so the getters report each item once.
 */
namespace LanlaTra.Sensors.Model
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    using DalteNo.SensorsMessages;
    using DalteNo.TeamServerMessages;

    public class RequestActivity
    {
        public string Url { get; private set; }
        public string Method { get; private set; }

        ////Technologies
        private ConcurrentDictionary<string, byte> m_technologies;

        /// <summary>
        /// Set only by AddTechnology, on the exact string "Entity Framework", and never reset
        /// afterwards.
        /// </summary>
        public bool HasEntityFrameworkTechnology { get; private set; }

        ////Components
        private ConcurrentDictionary<string, byte> m_wsComponents;
        /// <summary>
        /// ConcurrentDictionary.Keys returns a snapshot, so items added later do not appear in a
        /// collection that was already returned.
        /// </summary>
        public ICollection<string> WsComponents { get { return m_wsComponents.Keys; } }

        private ConcurrentDictionary<string, byte> m_ldapComponents;

        public ICollection<string> LdapComponents { get { return m_ldapComponents.Keys; } }

        /// <summary>
        /// Duplicates are merged according to the equality of DbComponentInfoDTO.
        /// </summary>
        private ConcurrentDictionary<DbComponentInfoDTO, byte> m_dbComponents;
        public ICollection<DbComponentInfoDTO> DbComponents { get { return m_dbComponents.Keys; } }

        ////Supplemental Data
        public ConcurrentDictionary<string, string> SupplementalData { get; private set; }

        ////Framework
        public AspNetFramework Framework { get; private set; }

        //// Potential Security controls
        private ConcurrentDictionary<string, PossibleSecurityControlDTM> m_potentialSecurityControls;

        /// <summary>
        /// Every collection is created here, so none of the getters sees null; Framework keeps its
        /// default value until SetFramework finds a match.
        /// </summary>
        private RequestActivity(string method, string url)
        {
            this.Method = method;
            this.Url = url;
            this.m_technologies = new ConcurrentDictionary<string, byte>();
            this.m_wsComponents = new ConcurrentDictionary<string, byte>();
            this.m_ldapComponents = new ConcurrentDictionary<string, byte>();
            this.m_dbComponents = new ConcurrentDictionary<DbComponentInfoDTO, byte>();
            this.SupplementalData = new ConcurrentDictionary<string, string>();
            this.m_potentialSecurityControls = new ConcurrentDictionary<string, PossibleSecurityControlDTM>();
        }

        public static RequestActivity CreateActivity(string method, string url)
        {
            return new RequestActivity(method, url);
        }

        public static RequestActivity CreateActivityForTesting(string method, string url)
        {
            var activity = new RequestActivity(method, url);
            return activity;
        }

        public void AddTechnology(string technology)
        {
            // Both the new value and the update value are the constant 1, so only the presence of
            // the key matters.
            m_technologies.AddOrUpdate(technology, (byte)1, (key, value) => 1);

            // The comparison is case-sensitive, so "entity framework" is stored but does not set
            // the flag.
            if (technology == "Entity Framework")
            {
                this.HasEntityFrameworkTechnology = true;
            }

            return;
        }

        public bool ContainsTechnology(string technology)
        {
            return m_technologies.ContainsKey(technology);
        }

        public ICollection<string> GetTechnologies()
        {
            return m_technologies.Keys;
        }

        public void AddWsComponent(string normalizedUrl)
        {
            // GetOrAdd ignores a URL that is already present; a null key throws
            // ArgumentNullException.
            this.m_wsComponents.GetOrAdd(normalizedUrl, n => 1);
        }

        public void AddLdapComponent(string ldap)
        {
            this.m_ldapComponents.GetOrAdd(ldap, l => 1);
        }

        public void AddDbComponent(DbComponentInfoDTO dbInfo)
        {
            this.m_dbComponents.GetOrAdd(dbInfo, i => 1);
        }

        public List<PossibleSecurityControlDTM> GetPotentialSecurityControls()
        {
            // Copies the values into a new list, so the caller can work with it while other
            // threads keep adding.
            return this.m_potentialSecurityControls.Values.ToList();
        }

        public void AddPotentialSecurityControl(PossibleSecurityControlDTM control)
        {
            // Controls are keyed by Signature, so a later control with the same signature replaces
            // the earlier one.
            this.m_potentialSecurityControls.AddOrUpdate(control.Signature, control, (signature, existingControl) => control);
        }

        /// <summary>
        /// Null or unrecognised strings leave Framework unchanged, and matching is exact and
        /// case-sensitive. Both WCF spellings map to WCF_Service.
        /// </summary>
        public void SetFramework(string frameworkString)
        {
            if (frameworkString == null)
            {
                return;
            }

            switch (frameworkString)
            {
                case "WCF Service":
                case "WCF (Service Host)":
                    this.Framework = AspNetFramework.WCF_Service;
                    return;
                case "ASP.NET Web Api":
                    this.Framework = AspNetFramework.WebAPI;
                    return;
                case "ASP.NET Web Forms":
                    this.Framework = AspNetFramework.WebForms;
                    return;
                case "ASP.NET MVC":
                    this.Framework = AspNetFramework.Mvc;
                    return;
                case "ASP.NET Web Pages":
                    this.Framework = AspNetFramework.WebPages;
                    return;
                case "ASMX Web Service":
                    this.Framework = AspNetFramework.Asmx_Service;
                    return;
                case "ASP.NET SignalR":
                    this.Framework = AspNetFramework.SignalR;
                    return;
                case "ASP.NET Core MVC":
                    this.Framework = AspNetFramework.AspNetCoreMvc;
                    return;
                case "ASP.NET Core Razor Pages":
                    this.Framework = AspNetFramework.AspNetCoreRazorPages;
                    return;
                default:
                    return;
            }
        }
    }
}
