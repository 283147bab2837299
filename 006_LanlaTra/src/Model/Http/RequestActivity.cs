/*
 * Collects what was observed during one HTTP request, which is identified by a method and URL
 * fixed at creation. Technologies, web service, LDAP, database and inventory components are stored
 * as keys of concurrent dictionaries whose byte values are placeholders, so adding a duplicate
 * leaves each set unchanged. Callers on several threads can add without locks. Security controls
 * are stored by signature, and a later control replaces an earlier one. Instances come only from
 * the two static factories, which build identical objects.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.PossibleSecurityControls;

namespace LanlaTra.Model.Http
{
    public class RequestActivity
    {
        private ConcurrentDictionary<string, byte> _technologies;
        private ConcurrentDictionary<string, byte> _wsComponents;
        private ConcurrentDictionary<string, byte> _ldapComponents;
        /// <summary>
        /// Relies on the value equality of DbComponentInfoDTO, so two DTOs with the same connection
        /// string and database type count as one component.
        /// </summary>
        private ConcurrentDictionary<DbComponentInfoDTO, byte> _dbComponents;
        private AppFrameworkType _framework;
        private readonly ConcurrentDictionary<string, PossibleSecurityControlDTM> _controls;
        private readonly ConcurrentDictionary<ApplicationInventoryComponent, byte> _inventoryComponents;

        public string Url { get; private set; }
        public string Method { get; private set; }
        public bool HasEntityFrameworkTechnology { get; private set; }
        public ICollection<string> WsComponents => _wsComponents.Keys;

        public void AddWsComponent(string normalizedUrl)
        {
            // GetOrAdd keeps the first entry for a URL, so adding the same URL again changes
            // nothing.
            _wsComponents.GetOrAdd(normalizedUrl, s => 1);
        }

        public ICollection<string> LdapComponents => _ldapComponents.Keys;

		public void AddLdapComponent(string ldap)
        {
            _ldapComponents.GetOrAdd(ldap, s => 1);
        }

        public ICollection<DbComponentInfoDTO> DbComponents => _dbComponents.Keys;

        public void AddDbComponent (DbComponentInfoDTO dbInfo)
        {
            _dbComponents.GetOrAdd(dbInfo, s => 1);
        }

        public ConcurrentDictionary<string, string> SupplementalData { get; }

        public AppFrameworkType Framework
        {
            get => _framework;
            set
            {
                // Unknown is ignored, so a caller that could not detect the framework never
                // overwrites a value that was set earlier.
                if (value != AppFrameworkType.Unknown)
                {
                    _framework = value;
                }
            }
        }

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
            _inventoryComponents = new ConcurrentDictionary<ApplicationInventoryComponent, byte>();
        }

        public static RequestActivity CreateActivity(string method, string url)
        {
            return new RequestActivity(method, url);
        }

        /// <summary>
        /// Factory method for testing.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static RequestActivity CreateActivityForTesting(string method, string url)
        {
            return new RequestActivity(method, url);
        }

        public void AddTechnology(string technology)
        {
            // The update function also writes 1, so adding a technology again leaves the set as it
            // was.
            _technologies.AddOrUpdate(technology, 1, (k, v) => 1);

            // This is an exact, case-sensitive match. Once set, the flag is never cleared by this
            // class.
            if (technology == "Entity Framework")
            {
                HasEntityFrameworkTechnology = true;
            }
        }

        public ICollection<string> GetTechnologies()
        {
            return _technologies.Keys;
        }

        public List<PossibleSecurityControlDTM> GetPotentialSecurityControls()
        {
            // Returns a new list, so callers can change it without altering the stored controls.
            return _controls.Values.ToList();
        }

        public void AddPotentialSecurityControl(PossibleSecurityControlDTM control)
        {
            // Controls that share a Signature replace each other, and the last one added wins. A
            // null control throws when Signature is read.
            _controls.AddOrUpdate(control.Signature, control, (k, v) => control);
        }

        public ICollection<ApplicationInventoryComponent> InventoryComponents => _inventoryComponents.Keys;

        public void AddComponent(ApplicationInventoryComponent component)
        {
            // Whether two components count as duplicates depends on how
            // ApplicationInventoryComponent defines equality.
            _inventoryComponents.AddOrUpdate(component, 1, (k, v) => 1);
        }
    }
}
