/*
 * Collects what one request touched: technologies, web-service URLs, LDAP strings, database
 * components, supplemental data, possible security controls and the detected ASP.NET framework.
 * Each set is a concurrent dictionary built by the supplied factory, keyed by the item and holding
 * a filler byte. Adding a key twice therefore keeps one entry, and the public collections expose
 * only the keys. Instances are created through the two static factory methods, both of which call
 * the private constructor.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Model
{
    public class RequestActivity
    {
        public string Url { get; private set; }
        public string Method { get; private set; }
        public bool HasEntityFrameworkTechnology { get; private set; }

        /// <summary>
        /// Technology names used as a set. The byte value carries no meaning.
        /// </summary>
        private IConcurrentDictionary<string, byte> _technologies;
        
        private IConcurrentDictionary<string, byte> _wsComponents;
        /// <summary>
        /// Exposes the dictionary's key collection directly rather than a list built from it.
        /// </summary>
        public ICollection<string> WsComponents => _wsComponents.Keys;
        public void AddWsComponent(string normalizedUrl)
        {
            // GetOrAdd keeps any existing entry, so adding the same URL twice leaves one key.
            _wsComponents.GetOrAdd(normalizedUrl, s => 1);
        }

        private IConcurrentDictionary<string, byte> _ldapComponents;
        public ICollection<string> LdapComponents => _ldapComponents.Keys;
        public void AddLdapComponent(string ldap)
        {
            _ldapComponents.GetOrAdd(ldap, s => 1);
        }
        
        
        private IConcurrentDictionary<DbComponentInfoDTO, byte> _dbComponents;
        public ICollection<DbComponentInfoDTO> DbComponents => _dbComponents.Keys;

        public void AddDbComponent(DbComponentInfoDTO dbInfo)
        {
            // Duplicates collapse according to how DbComponentInfoDTO compares as a dictionary
            // key.
            _dbComponents.GetOrAdd(dbInfo, s => 1);
        }
        
        /// <summary>
        /// Settable only here, but callers can add entries to the dictionary directly.
        /// </summary>
        public IConcurrentDictionary<string, string> SupplementalData { get; private set; }
        
        /// <summary>
        /// Controls keyed by their Signature. A later control with the same signature replaces the
        /// earlier one.
        /// </summary>
        private IConcurrentDictionary<string, PossibleSecurityControlDTM> _controls;
        public AspNetFramework Framework { get; private set; }

        private RequestActivity(string method, string url, IDataStructureFactory dataStructureFactory)
        {
            Method = method;
            Url = url;
            _technologies = dataStructureFactory.BuildConcurrentDictionary<string,byte>();
            _wsComponents = dataStructureFactory.BuildConcurrentDictionary<string,byte>();
            _ldapComponents = dataStructureFactory.BuildConcurrentDictionary<string,byte>();
            _dbComponents = dataStructureFactory.BuildConcurrentDictionary<DbComponentInfoDTO, byte>();
            SupplementalData = dataStructureFactory.BuildConcurrentDictionary<string, string>();
            _controls = dataStructureFactory.BuildConcurrentDictionary<string,PossibleSecurityControlDTM>();
        }

        public static RequestActivity CreateActivity(string method, string url, IDataStructureFactory dataStructureFactory)
        {
            return new RequestActivity(method, url, dataStructureFactory);
        }

        /// <summary>
        /// Builds the same object as CreateActivity.
        /// </summary>
        public static RequestActivity CreateActivityForTesting(string method, string url, IDataStructureFactory dataStructureFactory)
        {
            return new RequestActivity(method, url, dataStructureFactory);
        }

        public void AddTechnology(string technology)
        {
            // AddOrUpdate writes 1 whether or not the key exists, so repeated calls keep a single
            // entry.
            _technologies.AddOrUpdate(technology, 1, (k, v) => 1);

            // An exact, case-sensitive match sets the flag. Nothing in this class ever clears it.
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
            // Returns a new list of the controls present at the time of the call.
            return _controls.Values.ToList();
        }

        public void AddPotentialSecurityControl(PossibleSecurityControlDTM control)
        {
            // The replace delegate ignores the old value, so the last control added for a
            // signature wins.
            _controls.AddOrUpdate(control.Signature, control, (k, v) => control);
        }

        public void SetFramework(string frameworkString)
        {
            // Unrecognised strings leave Framework as it was, which is the enum's default if never
            // set. Both WCF strings map to WCF.
            switch (frameworkString)
            {
                case "ASP.NET Web Forms":
                    Framework = AspNetFramework.WEB_FORMS;
                    break;
                case "ASP.NET MVC":
                    Framework = AspNetFramework.MVC;
                    break;
                case "ASP.NET Web Pages":
                    Framework = AspNetFramework.WEB_PAGE;
                    break;
                case "ASP.NET Web Api":
                    Framework = AspNetFramework.WEB_API;
                    break;
                case "WCF Service":
                case "WCF (Service Host)":
                    Framework = AspNetFramework.WCF;
                    break;
                case "ASMX Web Service":
                    Framework = AspNetFramework.ASMX;
                    break;
                case "ASP.NET SignalR":
                    Framework = AspNetFramework.SIGNAL_R;
                    break;
                case "ASP.NET Core MVC":
                    Framework = AspNetFramework.ASPNETCORE_MVC;
                    break;
                case "ASP.NET Core Razor Pages":
                    Framework = AspNetFramework.RAZOR;
                    break;

            }
        }
    }
}
