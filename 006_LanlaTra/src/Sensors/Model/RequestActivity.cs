using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// Represents the processing context of a given request
    /// </summary>
    public class RequestActivity
    {
        /// <summary>
        /// Concurrent dictionaries serve as thread-safe sets here; only the keys matter and the
        /// byte value is a placeholder.
        /// </summary>
        private ConcurrentDictionary<string, byte> _technologies;
        private ConcurrentDictionary<string, byte> _wsComponents;
        private ConcurrentDictionary<string, byte> _ldapComponents;
        private ConcurrentDictionary<DbComponentInfoDTO, byte> _dbComponents;
        private ConcurrentDictionary<string, PossibleSecurityControlDTM> _controls;

        /// <summary>
        /// Get the full request URL
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Get the HTTP method, in uppercase
        /// </summary>
        public string Method { get; private set; }

        /// <summary>
        /// Define if entity framework is part of the request
        /// </summary>
        public bool HasEntityFrameworkTechnology { get; private set; }

        /// <summary>
        /// Gets the collection of normalized Ws URLs found during the current request processing, so these can eventually be added to the Libraries collection.
        /// The URLs are normalized by <see cref="LibraryUtil.NormalizeUrl"/>.
        /// </summary>
        public ICollection<string> WsComponents => _wsComponents.Keys;

        /// <summary>
        /// Adds a web service component from client code execution.
        /// </summary>
        /// <param name="normalizedUrl">The url from the libraries, normalized.</param>
        public void AddWsComponent(string normalizedUrl)
        {
            // GetOrAdd keeps the first entry, so recording the same normalized URL twice leaves a
            // single key.
            _wsComponents.GetOrAdd(normalizedUrl, s => 1);
        }

        /// <summary>
        /// Gets the collection of LDAP service urls captured relevant to a request.
        /// </summary>
        public ICollection<string> LdapComponents => _ldapComponents.Keys;

        /// <summary>
        /// Add an LDAP entry to the set of possible LDAP urls used during a request.
        /// </summary>
        /// <param name="ldap"></param>
        public void AddLdapComponent(string ldap)
        {
            _ldapComponents.GetOrAdd(ldap, _ => 1);
        }

        /// <summary>
        /// Gets the collection of DB calls found during the current request processing, so these can eventually be added to the Databases collection.
        /// </summary>
        public ICollection<DbComponentInfoDTO> DbComponents => _dbComponents.Keys;

        /// <summary>
        /// Adds a DB component call during the current request processing.
        /// </summary>
        /// <param name="dbInfo">The DB call information.</param>
        public void AddDbComponent(DbComponentInfoDTO dbInfo)
        {
            // Duplicates are detected through the DTO's own equality and hash code, so two
            // distinct instances only collapse into one key if that type defines value equality.
            _dbComponents.GetOrAdd(dbInfo, s => 1);
        }

        /// <summary>
        /// Gets the dictionary of supplemental data which could not be captured in other finding info dtm members.
        /// </summary>
        public ConcurrentDictionary<string, string> SupplementalData { get; private set; }

        /// <summary>
        /// Stays at the enum default until SetFramework receives a recognized name.
        /// </summary>
        public AspNetFramework Framework { get; private set; }
        
        private RequestActivity(string method, string url)
        {
            Method = method;
            Url = url;
            _technologies = new ConcurrentDictionary<string, byte>();
            _wsComponents = new ConcurrentDictionary<string, byte>();
            _ldapComponents = new ConcurrentDictionary<string, byte>();
            _dbComponents = new ConcurrentDictionary<DbComponentInfoDTO, byte>();
            SupplementalData = new ConcurrentDictionary<string, string>();
            _controls = new ConcurrentDictionary<string, PossibleSecurityControlDTM>();

        }

        public static RequestActivity CreateActivity(
            string method,
            string url)
        {
             return new RequestActivity(method, url);
        }

        public static RequestActivity CreateActivityForTesting(
            string method,
            string url)
        {
            return new RequestActivity(method, url);
        }

        public void AddTechnology(string technology)
        {
            // Both branches store 1, so a repeated technology neither fails nor changes state; the
            // call only guarantees the key exists.
            _technologies.AddOrUpdate(technology, b => 1, (k, v) => 1);

            // The match is exact and case-sensitive, and once set the flag is never cleared for
            // this activity.
            if (technology == "Entity Framework")
            {
                HasEntityFrameworkTechnology = true;
            }
        }

        public bool ContainsTechnology(string technology)
        {
            return _technologies.ContainsKey(technology);
        }

        public ICollection<string> GetTechnologies()
        {
            return _technologies.Keys;
        }
        public List<PossibleSecurityControlDTM> GetPotentialSecurityControls()
        {
            return _controls.Values.ToList();
        }

        public void AddPotentialSecurityControl(PossibleSecurityControlDTM control)
        {
            // Controls are keyed by Signature, so a later control with the same signature replaces
            // the earlier one rather than being listed twice.
            _controls.AddOrUpdate(control.Signature, control, (k, v) => control);
        }

        /// <summary>
        /// Unrecognized strings fall through without a default case, leaving Framework at whatever
        /// value it already held.
        /// </summary>
        public void SetFramework(string frameworkString)
        {
            switch (frameworkString)
            {
                case "ASP.NET Web Forms":
                    Framework = AspNetFramework.WebForms;
                    break;
                case "ASP.NET MVC":
                    Framework = AspNetFramework.MVC;
                    break;
                case "ASP.NET Web Pages":
                    Framework = AspNetFramework.WebPages;
                    break;
                case "ASP.NET Web Api":
                    Framework = AspNetFramework.WebAPI;
                    break;
                // Both WCF hosting names map to the same framework value.
                case "WCF (Service Host)":
                case "WCF Service":
                    Framework = AspNetFramework.WCF;
                    break;
                case "ASMX Web Service":
                    Framework = AspNetFramework.ASMX;
                    break;
                case "ASP.NET SignalR":
                    Framework = AspNetFramework.SignalR;
                    break;
                case "ASP.NET Core Razor Pages":
                    Framework = AspNetFramework.RazorPages;
                    break;
                case "ASP.NET Core MVC":
                    Framework = AspNetFramework.Core_MVC;
                    break;
            }
        }
    }
}
