/*
 * Collects what is learned about the technologies serving one request: a framework type, a set of
 * technology names, keyed string properties such as platform and view, and a set of inventory
 * components. Each collection is a concurrent dictionary, so callers on different threads can add
 * to the same instance. Where only membership matters, the byte values are ignored and the
 * dictionary acts as a set. SetPlatform and AddViewTechnology each write both the technology set
 * and the matching supplemental entry.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;

namespace LanlaTra.Model.Http
{
    public class RequestActivity
    {
        private AppFrameworkType _framework;
        public AppFrameworkType Framework 
        { 
            get
            {
                return _framework;
            }

            private set
            {
                // A zero value, the enum's default, is ignored, so a failed mapping in SetPlatform
                // leaves any earlier framework in place.
                if (value != 0)
                {
                    _framework = value;
                }
            }
        }

        public ICollection<string> Technologies
        {
            // Returns the key collection of the concurrent dictionary; each name appears once
            // however often it was added.
            get { return _technologies.Keys; }
        }
        private readonly ConcurrentDictionary<string, byte> _technologies = new ConcurrentDictionary<string, byte>();

        // Contains 'ParamsForApplication' for properties rather than boolean flags, such as 'Platform', or 'View'.
        private readonly ConcurrentDictionary<string, string> _supplementalData = new ConcurrentDictionary<string, string>();
        
        public ICollection<KeyValuePair<string,string>> SupplementalData
        {
            // Hands out the dictionary itself through its ICollection interface, so entries can be
            // read or changed without going through the methods below.
            get { return _supplementalData; }
        }
        public void AddOrUpdateSupplementalData(string key, string value)
        {
            _supplementalData.AddOrUpdate(key, value);
        }
        public bool RemoveSupplementalData(string key)
        {
            return _supplementalData.TryRemove(key, out string? _);
        }
        public bool TryGetSupplementalData(string key, out string value)
        {
            return _supplementalData.TryGetValue(key, out value);
        }

        private readonly ConcurrentDictionary<ApplicationInventoryComponent, byte> _inventoryComponents = 
            new ConcurrentDictionary<ApplicationInventoryComponent, byte>();
        
        public ICollection<ApplicationInventoryComponent> InventoryComponents
        {
            get { return _inventoryComponents.Keys; }
        }

        public void AddComponent(ApplicationInventoryComponent component)
        {
            // Re-adding a component only rewrites its value, so each component is kept once, as
            // judged by its equality.
            _inventoryComponents.AddOrUpdate(component, 1, (_, _) => 1);
        }

        public void SetPlatform(string platform)
        {
            // The name is recorded in Technologies and under the Platform key even when it maps to
            // no framework type, because the Framework setter drops a zero result.
            var type = AppFrameworkMapper.MapFrameworkNameToType(platform);
            Framework = type;
            _technologies.AddOrUpdate(platform, 1, (_, _) => 1);
            _supplementalData.AddOrUpdate(FindingProperties.Platform, platform);
        }

        public void AddViewTechnology(string viewType)
        {
            // Null, empty or whitespace-only values are skipped before conversion.
            if (!string.IsNullOrWhiteSpace(viewType))
            {
                // Only recognised content types are recorded; the View entry holds the latest one,
                // while Technologies keeps every view seen.
                if(TryConvertView(viewType, out string view))
                {
                    _technologies.AddOrUpdate(view, 1, (_, _) => 1);
                    _supplementalData.AddOrUpdate(FindingProperties.View, view);
                }
            }
        }

        // 'view' is the template used
        //  (https://stackoverflow.com/questions/56957261/what-is-returnview-used-for-in-asp-net-core)
        private bool TryConvertView(string viewType, out string view)
        {
            // Matching is by case-sensitive substring and the first listed group wins, so
            // "application/json; charset=utf-8" gives "JSON", while "Text/HTML" or
            // "application/problem+json" match nothing and return false with an empty view.
            if (viewType?.Contains("text/json") == true ||
                viewType?.Contains("application/json") == true ||
                viewType?.Contains("text/x-json") == true ||
                viewType?.Contains("application/vnd.api+json") == true)
            {
                view = "JSON";
                return true;
            }
            else if (viewType?.Contains("text/xml") == true ||
                viewType?.Contains("application/xml") == true)
            {
                view = "XML";
                return true;
            }
            else if (viewType?.Contains("text/html") == true ||
                viewType?.Contains("application/xhtml+xml") == true)
            {
                view = "HTML";
                return true;
            }
            else if (viewType?.Contains("text/css") == true)
            {
                view = "CSS";
                return true;
            }
            else if (viewType?.Contains("text/javascript") == true)
            {
                view = "JavaScript";
                return true;
            }
            else if (viewType?.Contains("text/plain") == true)
            {
                view = "Text";
                return true;
            }
            else
            {
                view = "";
                return false;
            }
        }
    }
}
