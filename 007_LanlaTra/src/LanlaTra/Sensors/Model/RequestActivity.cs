/*
 * Records what one HTTP request touched: its technologies, web-service, LDAP and database
 * components, supplemental data, possible security controls and detected ASP.NET framework.
 * Instances come only from the two static factories, which set the method and URL once through
 * private setters. Each collection is a ConcurrentDictionary, so the add methods can be called
 * from several threads at once. The set-like dictionaries keep a dummy byte value and use only
 * their keys, so adding the same item again still leaves one entry. Readers get the key
 * collections or, for security controls, a list of the stored values.
 */
namespace LanlaTra.Sensors.Model
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using ContractMessages = DalteNo.SensorsMessages;
    using TelrarioTS = Common.TeamServerMessages;

    public class RequestActivity
    {
        private string url;
        private string method;
        /// <summary>
        /// Used as a set of technology names. The byte value is ignored, and names are compared
        /// with the default case-sensitive string equality.
        /// </summary>
        private ConcurrentDictionary<string, byte> technologies;
        /// <summary>
        /// Set only by AddTechnology when the exact name "Entity Framework" is added, and never
        /// reset to false afterwards.
        /// </summary>
        private bool hasEntityFrameworkTechnology;
        private ConcurrentDictionary<string, byte> wsComponents;
        private ConcurrentDictionary<string, byte> ldapComponents;
        /// <summary>
        /// Whether two database components count as duplicates depends on DbComponentInfoDTO's own
        /// equality and hash code.
        /// </summary>
        private ConcurrentDictionary<ContractMessages.DbComponentInfoDTO, byte> dbComponents;
        private ConcurrentDictionary<string, string> supplementalData;
        private TelrarioTS.AspNetFramework framework;
        /// <summary>
        /// Keyed by each control's Signature, so the dictionary holds at most one control per
        /// signature.
        /// </summary>
        private ConcurrentDictionary<string, TelrarioTS.PossibleSecurityControlDTM> potentialSecurityControls;

        public string Url
        {
            get
            {
                return url;
            }
            private set
            {
                url = value;
            }
        }

        public string Method
        {
            get
            {
                return method;
            }
            private set
            {
                method = value;
            }
        }

        public bool HasEntityFrameworkTechnology
        {
            get
            {
                return hasEntityFrameworkTechnology;
            }
            private set
            {
                hasEntityFrameworkTechnology = value;
            }
        }

        public ICollection<string> WsComponents => wsComponents.Keys;

        public void AddWsComponent(string normalizedUrl)
        {
            // GetOrAdd keeps the existing entry, so adding the same normalized URL twice leaves a
            // single key.
            wsComponents.GetOrAdd(normalizedUrl, (string _) => 1);
        }

        public ICollection<string> LdapComponents => ldapComponents.Keys;

        public void AddLdapComponent(string ldap)
        {
            ldapComponents.GetOrAdd(ldap, (string _) => 1);
        }

        public ICollection<ContractMessages.DbComponentInfoDTO> DbComponents => dbComponents.Keys;

        public void AddDbComponent(ContractMessages.DbComponentInfoDTO dbInfo)
        {
            dbComponents.GetOrAdd(dbInfo, (ContractMessages.DbComponentInfoDTO _) => 1);
        }

        // we will consider SupplementalData part of the mutable potion acceptable since we only intend to use it as is.
        // ReSharper disable once MemberCanBePrivate.Global
        public ConcurrentDictionary<string, string> SupplementalData
        {
            get
            {
                return supplementalData;
            }
            private set
            {
                supplementalData = value;
            }
        }

        public TelrarioTS.AspNetFramework Framework
        {
            get
            {
                return framework;
            }
            private set
            {
                framework = value;
            }
        }

        /// <summary>
        /// All collections start empty. Framework stays at the enum's default value until
        /// SetFramework matches a known name.
        /// </summary>
        private RequestActivity(string method, string url)
        {
            Method = method;
            Url = url;
            technologies = new ConcurrentDictionary<string, byte>();
            wsComponents = new ConcurrentDictionary<string, byte>();
            ldapComponents = new ConcurrentDictionary<string, byte>();
            dbComponents = new ConcurrentDictionary<ContractMessages.DbComponentInfoDTO, byte>();
            SupplementalData = new ConcurrentDictionary<string, string>();
            potentialSecurityControls = new ConcurrentDictionary<string, TelrarioTS.PossibleSecurityControlDTM>();
        }

        public static RequestActivity CreateActivity(string method, string url)
        {
            return new RequestActivity(method, url);
        }

        //This is used to help setup requests for testing.
        public static RequestActivity CreateActivityForTesting(string method, string url)
        {
            return new RequestActivity(method, url);
        }

        public void AddTechnology(string technology)
        {
            // AddOrUpdate writes 1 whether or not the key already exists, so repeated names
            // collapse into one key.
            technologies.AddOrUpdate(technology, 1, (string _, byte __) => 1);
            // The flag depends on this exact, case-sensitive name. A variant such as "entity
            // framework" is stored as a technology but leaves the flag false.
            if (technology == "Entity Framework")
            {
                HasEntityFrameworkTechnology = true;
            }
        }

        public bool ContainsTechnology(string technology)
        {
            return technologies.ContainsKey(technology);
        }

        public ICollection<string> GetTechnologies()
        {
            return technologies.Keys;
        }

        public List<TelrarioTS.PossibleSecurityControlDTM> GetPotentialSecurityControls()
        {
            // Returns a list built from the current values, holding one control per signature.
            return potentialSecurityControls.Values.ToList();
        }

        public void AddPotentialSecurityControl(TelrarioTS.PossibleSecurityControlDTM control)
        {
            // A later control with the same Signature replaces the earlier one, so the last one
            // added wins.
            potentialSecurityControls.AddOrUpdate(control.Signature, control, (string _, TelrarioTS.PossibleSecurityControlDTM __) => control);
        }

        // ReSharper disable once CyclomaticComplexity
        public void SetFramework(string frameworkString)
        {
            // Null, and any string not listed below, leave Framework unchanged.
            if (frameworkString != null)
            {
                switch (frameworkString)
                {
                    case "ASMX Web Service":
                        Framework = TelrarioTS.AspNetFramework.Asmx_Service;
                        break;
                    case "ASP.NET MVC":
                        Framework = TelrarioTS.AspNetFramework.Mvc;
                        break;
                    // Both WCF names below map to the same WCF_Service value.
                    case "WCF (Service Host)":
                        Framework = TelrarioTS.AspNetFramework.WCF_Service;
                        break;
                    case "WCF Service":
                        Framework = TelrarioTS.AspNetFramework.WCF_Service;
                        break;
                    case "ASP.NET SignalR":
                        Framework = TelrarioTS.AspNetFramework.SignalR;
                        break;
                    case "ASP.NET Core Razor Pages":
                        Framework = TelrarioTS.AspNetFramework.AspNetCoreRazorPages;
                        break;
                    case "ASP.NET Web Forms":
                        Framework = TelrarioTS.AspNetFramework.WebForms;
                        break;
                    case "ASP.NET Web Pages":
                        Framework = TelrarioTS.AspNetFramework.WebPages;
                        break;
                    case "ASP.NET Web Api":
                        Framework = TelrarioTS.AspNetFramework.WebAPI;
                        break;
                    case "ASP.NET Core MVC":
                        Framework = TelrarioTS.AspNetFramework.AspNetCoreMvc;
                        break;
                }
            }
        }
    }
}
