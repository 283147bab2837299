/*
 * Decides by reflection whether an HTML sanitizer object still holds its library default
 * configuration. It compares six of the object's string sets with the static sets of the defaults
 * type found in the same assembly. IsSanitizerUsingDefaultConfiguration drives the work. On first
 * use it calls Initialize, which binds the instance properties and reads the default sets once
 * under a lock. It then compares each instance set with its cached default using AreSetsEqual.
 * When binding fails or Initialize throws, the object is reported as using the default
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Control
{
    public class HtmlSanitizer8Reflector : IHtmlSanitizer8Reflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HtmlSanitizer8Reflector));
        private readonly object _lock = new object();
        /// <summary>
        /// Written last by Initialize, after every cached field is set. It is volatile so that an
        /// unlocked reader that sees true also sees those fields.
        /// </summary>
        private volatile bool _initialized;
        /// <summary>
        /// Set when a property cannot be bound. Once set, initialization is not tried again and
        /// every call answers true.
        /// </summary>
        private bool _errorInitializing;

        /// <summary>
        /// Bound on the type of the object that first triggers initialization. Later calls read
        /// them from whatever object is passed.
        /// </summary>
        private PropertyInfo _allowedTagsProperty;
        private PropertyInfo _allowedSchemesProperty;
        private PropertyInfo _allowedAttributesProperty;
        private PropertyInfo _allowedUriAttributesProperty;
        private PropertyInfo _allowedCssProperty;
        private PropertyInfo _allowedClassesProperty;
		
        /// <summary>
        /// Read once from the static properties of the defaults type. Each is null when its static
        /// property does not yield an ISet&lt;string&gt;.
        /// </summary>
        private ISet<string> _defaultAllowedTags;
        private ISet<string> _defaultAllowedSchemes;
        private ISet<string> _defaultAllowedAttributes;
        private ISet<string> _defaultAllowedUriAttributes;
        private ISet<string> _defaultAllowedCssProperties;
        private ISet<string> _defaultAllowedClasses;
		
		/// <summary>
		/// Returns false at the first set that differs from its default, checked in this order:
		/// tags, schemes, attributes, URI attributes, CSS properties, classes. Otherwise it returns
		/// true.
		/// </summary>
		public bool IsSanitizerUsingDefaultConfiguration(object o)
        {
            // A failed binding is permanent, so the object is treated as default without touching
            // reflection again.
            if (_errorInitializing)
                return true;

            // Unlocked fast path. Initialize repeats the check under its lock, so only one thread
            // binds.
            if (!_initialized)
            {
                try
                {
                    Initialize(o);
                }
                catch (Exception e)
                {
                    // An exception leaves both flags unset, so this call answers true and the next
                    // call tries initialization again.
                    Logger.Error(e, $"Error initializing {nameof(HtmlSanitizer8Reflector)}: {e}");
                }

                // Initialize can return early when a property is missing. The answer is then true.
                if (!_initialized)
                    return true;
            }

            // A value that is not an ISet<string> becomes null and matches only a null default.
            var allowedTags = _allowedTagsProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedTags, _defaultAllowedTags))
                return false;

            var allowedSchemes = _allowedSchemesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedSchemes, _defaultAllowedSchemes))
                return false;

            var allowedAttributes = _allowedAttributesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedAttributes, _defaultAllowedAttributes))
                return false;

            var allowedUriAttributes = _allowedUriAttributesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedUriAttributes, _defaultAllowedUriAttributes))
                return false;

            var allowedCssProperties = _allowedCssProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedCssProperties, _defaultAllowedCssProperties))
                return false;
            
            var allowedClasses = _allowedClassesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedClasses, _defaultAllowedClasses))
                return false;

            return true;
        }

        private void Initialize(object o)
        {
            lock (_lock)
            {
                // Another thread may have finished initializing while this one waited for the
                // lock.
                if (_initialized)
                    return;

                // The defaults type is looked up in the sanitizer's own assembly, so the defaults
                // come from the same assembly as the object being checked.
                var sanitizerType = o.GetType();

                // get sanitizer defaults type
                var sanitizerDefaultsType = sanitizerType.Assembly.GetType("Ganss.Xss.HtmlSanitizerDefaults");

                // bind sanitizer property methods
                if (!TryGetInstanceProperty(sanitizerType, "AllowedTags", out _allowedTagsProperty))
                {
                    // Returning here leaves _initialized false. Any properties already bound stay
                    // in their fields but are never read, because _errorInitializing
                    // short-circuits every later call.
                    _errorInitializing = true;
                    return;
                }
                if (!TryGetInstanceProperty(sanitizerType, "AllowedSchemes", out _allowedSchemesProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                if (!TryGetInstanceProperty(sanitizerType, "AllowedAttributes", out _allowedAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                if (!TryGetInstanceProperty(sanitizerType, "UriAttributes", out _allowedUriAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                if (!TryGetInstanceProperty(sanitizerType, "AllowedCssProperties", out _allowedCssProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                if (!TryGetInstanceProperty(sanitizerType, "AllowedClasses", out _allowedClassesProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                
                // bind sanitizer defaults property methods
                PropertyInfo defaultAllowedTagsProperty;
                // If the defaults type was not found, this lookup throws, and the catch in
                // IsSanitizerUsingDefaultConfiguration handles it.
                if (!TryGetStaticProperty(sanitizerDefaultsType, "AllowedTags", out defaultAllowedTagsProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                PropertyInfo defaultAllowedSchemesProperty;
                if (!TryGetStaticProperty(sanitizerDefaultsType, "AllowedSchemes", out defaultAllowedSchemesProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                PropertyInfo defaultAllowedAttributesProperty;
                if (!TryGetStaticProperty(sanitizerDefaultsType, "AllowedAttributes", out defaultAllowedAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                PropertyInfo defaultAllowedUriAttributesProperty;
                if (!TryGetStaticProperty(sanitizerDefaultsType, "UriAttributes", out defaultAllowedUriAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }
                PropertyInfo defaultAllowedCssProperties;
                if (!TryGetStaticProperty(sanitizerDefaultsType, "AllowedCssProperties", out defaultAllowedCssProperties))
                {
                    _errorInitializing = true;
                    return;
                }
                PropertyInfo defaultAllowedClasses;
                if (!TryGetStaticProperty(sanitizerDefaultsType, "AllowedClasses", out defaultAllowedClasses))
                {
                    _errorInitializing = true;
                    return;
                }

                // Static getters take a null target. Each default set is read once here and reused
                // for every later comparison.
                _defaultAllowedTags = defaultAllowedTagsProperty.GetValue(null) as ISet<string>;
                _defaultAllowedUriAttributes = defaultAllowedUriAttributesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedSchemes = defaultAllowedSchemesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedAttributes = defaultAllowedAttributesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedCssProperties = defaultAllowedCssProperties.GetValue(null) as ISet<string>;
                _defaultAllowedClasses = defaultAllowedClasses.GetValue(null) as ISet<string>;

                // The counts use ?. because any default set may be null after the as cast.
                Logger.Trace(() => "HtmlSanitizerReflector initialized. Default set counts are " +
                                 $"tags:{_defaultAllowedTags?.Count}, " +
                                 $"schemes:{_defaultAllowedSchemes?.Count}, " +
                                 $"attributes:{_defaultAllowedAttributes?.Count}, " +
                                 $"URI attributes:{_defaultAllowedUriAttributes?.Count}, " +
                                 $"CSS properties:{_defaultAllowedCssProperties?.Count}, " +
                                 $"classes:{_defaultAllowedClasses?.Count}");

                // Set last so that the unlocked check never sees a partly filled cache.
                _initialized = true;
            }
        }
        
        /// <summary>
        /// Matches only public instance properties. A missing property is logged at debug level and
        /// reported as false.
        /// </summary>
        private bool TryGetInstanceProperty(Type sanitizerType, string name, out PropertyInfo property)
        {
            property = sanitizerType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                Logger.Debug("Error reflecting on HtmlSanitizer. Did not find property: " + name);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as TryGetInstanceProperty, but matches only public static properties.
        /// </summary>
        private bool TryGetStaticProperty(Type sanitizerType, string name, out PropertyInfo property)
        {
            property = sanitizerType.GetProperty(name, BindingFlags.Static | BindingFlags.Public);
            if (property == null)
            {
                Logger.Debug("Error reflecting on HtmlSanitizer. Did not find static property: " + name);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Null equals only null. Equal counts, plus every element of first found by second's
        /// Contains, mean the same members. For example, {a, b} and {b, a} match, while {a, b} and
        /// {a, c} have equal counts but fail on b.
        /// </summary>
        private bool AreSetsEqual(ISet<string> first, ISet<string> second)
        {
            if (first == null)
                return second == null;
            if (second == null)
                return false;
            if (first.Count != second.Count)
                return false;

            foreach (var i in first)
            {
                if (!second.Contains(i))
                    return false;
            }

            return true;
        }
    }
}
