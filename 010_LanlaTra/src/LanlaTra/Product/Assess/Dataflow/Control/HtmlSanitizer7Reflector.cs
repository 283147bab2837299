/*
 * Decides by reflection whether an HtmlSanitizer 7 instance still uses its built-in allow-lists.
 * It compares six instance sets (tags, schemes, attributes, URI attributes, CSS properties and
 * classes) with the matching static default sets. The first call to
 * IsSanitizerUsingDefaultConfiguration runs Initialize under a lock. Initialize caches the six
 * instance PropertyInfo objects and reads the six static defaults from the runtime type of the
 * object passed in, and later calls reuse them for every instance. If any property cannot be
 * found, an error flag is set and calls answer true without comparing.
 */
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
    /// <summary>
    /// Handles reflecting HtmlSanitizer 7 library code.
    /// Implemented in a separate class so that the Element is
    /// still trackable if the HtmlSanitizer NuGet package is not
    /// installed or if the code in HtmlSanitizer changes.
    /// </summary>
    public class HtmlSanitizer7Reflector : IHtmlSanitizer7Reflector
    {
        /// <summary>
        /// Gets the Telrario Logger.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HtmlSanitizer7Reflector));

        /// <summary>
        /// Guards Initialize so that concurrent first calls reflect only once. The second check of
        /// _initialized inside the lock makes late callers return at once.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Volatile so that a thread reading true outside the lock also sees the cached properties
        /// and sets, which Initialize writes before it sets this flag.
        /// </summary>
        private volatile bool _initialized = false;
        /// <summary>
        /// Set when a property is missing and never cleared, so the reflector keeps its fallback
        /// answer for the life of the object.
        /// </summary>
        private bool _errorInitializing;

        // HtmlSanitizer7 instance properties
        private PropertyInfo _allowedTagsProperty;
        private PropertyInfo _allowedSchemesProperty;
        private PropertyInfo _allowedAttributesProperty;
        private PropertyInfo _allowedUriAttributesProperty;
        private PropertyInfo _allowedCssProperty;
        private PropertyInfo _allowedClassesProperty;

        // HtmlSanitizer7 static properties
        private ISet<string> _defaultAllowedTags;
        /// <summary>
        /// Read once from the static Default* properties. Any of these can be null if the static
        /// value is not an ISet&lt;string&gt;, and a null default matches only a null instance set.
        /// </summary>
        private ISet<string> _defaultAllowedSchemes;
        private ISet<string> _defaultAllowedAttributes;
        private ISet<string> _defaultAllowedUriAttributes;
        private ISet<string> _defaultAllowedCssProperties;
        private ISet<string> _defaultAllowedClasses;

        /// <inheritdoc />
        public bool IsSanitizerUsingDefaultConfiguration(object o)
        {
            // A reflection failure is answered as default configuration, so a sanitizer whose
            // members cannot be found is treated as using defaults.
            if (_errorInitializing)
            {
                return true;
            }
            if (_initialized == false)
            {
                // Initialize will lock and exit if already initialized
                try
                {
                    // Exceptions from reflection are logged here and not passed on to the caller.
                    Initialize(o);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Error initializing {nameof(HtmlSanitizer7Reflector)}: {e}");
                }

                if (_errorInitializing)
                {
                    return true;
                }
            }

            // Sets are compared in turn, and the first mismatch returns false before later
            // properties are read. For example, adding one tag to AllowedTags changes its count,
            // so the method returns false before the schemes are read.
            var allowedTags = _allowedTagsProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedTags, _defaultAllowedTags))
            {
                return false;
            }

            var allowedSchemes = _allowedSchemesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedSchemes, _defaultAllowedSchemes))
            {
                return false;
            }

            var allowedAttributes = _allowedAttributesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedAttributes, _defaultAllowedAttributes))
            {
                return false;
            }

            var allowedUriAttributes = _allowedUriAttributesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedUriAttributes, _defaultAllowedUriAttributes))
            {
                return false;
            }

            var allowedCss = _allowedCssProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedCss, _defaultAllowedCssProperties))
            {
                return false;
            }

            var allowedClasses = _allowedClassesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedClasses, _defaultAllowedClasses))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reflects on the runtime type of o. Because the results are cached, the first instance
        /// seen fixes which type's properties are used for all later instances.
        /// </summary>
        private void Initialize(object o)
        {
            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                var type = o.GetType();

                // Populate instance properties
                if (!TryGetInstanceProperty(type, "AllowedTags", out _allowedTagsProperty) ||
                    !TryGetInstanceProperty(type, "AllowedSchemes", out _allowedSchemesProperty) ||
                    !TryGetInstanceProperty(type, "AllowedAttributes", out _allowedAttributesProperty) ||
                    !TryGetInstanceProperty(type, "UriAttributes", out _allowedUriAttributesProperty) ||
                    !TryGetInstanceProperty(type, "AllowedCssProperties", out _allowedCssProperty) ||
                    !TryGetInstanceProperty(type, "AllowedClasses", out _allowedClassesProperty))
                {
                    // Any missing instance property stops the setup before the static lookups.
                    // _initialized stays false, but the error flag short-circuits later calls.
                    _errorInitializing = true;
                    return;
                }

                // Populate static properties
                if (!TryGetStaticProperty(type, "DefaultAllowedTags", out var allowedTags) ||
                    !TryGetStaticProperty(type, "DefaultAllowedSchemes", out var allowedSchemes) ||
                    !TryGetStaticProperty(type, "DefaultAllowedAttributes", out var allowedAttributes) ||
                    !TryGetStaticProperty(type, "DefaultUriAttributes", out var uriAttributes) ||
                    !TryGetStaticProperty(type, "DefaultAllowedCssProperties", out var cssProperties) ||
                    !TryGetStaticProperty(type, "DefaultAllowedClasses", out var classes))
                {
                    _errorInitializing = true;
                    return;
                }

                // Static properties are read with a null target. A value that is not an
                // ISet<string> becomes null through the as cast.
                _defaultAllowedTags = allowedTags.GetValue(null) as ISet<string>;
                _defaultAllowedSchemes = allowedSchemes.GetValue(null) as ISet<string>;
                _defaultAllowedAttributes = allowedAttributes.GetValue(null) as ISet<string>;
                _defaultAllowedUriAttributes = uriAttributes.GetValue(null) as ISet<string>;
                _defaultAllowedCssProperties = cssProperties.GetValue(null) as ISet<string>;
                _defaultAllowedClasses = classes.GetValue(null) as ISet<string>;

                // The counts use ?. because any default set can be null after the cast.
                Logger.Trace(() => "HtmlSanitizerReflector initialized. Default set counts are " +
                    $"tags:{_defaultAllowedTags?.Count}, " +
                    $"schemes:{_defaultAllowedSchemes?.Count}, " +
                    $"attributes:{_defaultAllowedAttributes?.Count}, " +
                    $"URI attributes:{_defaultAllowedUriAttributes?.Count}, " +
                    $"CSS properties:{_defaultAllowedCssProperties?.Count}, " +
                    $"classes:{_defaultAllowedClasses?.Count}");

                // Set last, after every field above is filled, so the unlocked check in the caller
                // never acts on a partly filled state.
                _initialized = true;
            }
        }

        /// <summary>
        /// Only public instance properties match. A missing or non-public one is logged at debug
        /// level and reported as false, with property left null.
        /// </summary>
        private bool TryGetInstanceProperty(Type sanitizerType, string name, out PropertyInfo property)
        {
            property = sanitizerType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null)
            {
                Logger.Debug("Error reflecting on HtmlSanitizer. Did not find property: " + name);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like TryGetInstanceProperty but looks up public static properties, which hold the
        /// library's default allow-lists.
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
        /// Order-independent equality: two nulls are equal, and a single null is not. Otherwise the
        /// counts must match and every item of first must be in second, so {"a","b"} equals
        /// {"b","a"}, while {"a","b"} and {"a","c"} fail at "b". Membership uses second's Contains,
        /// so second's comparer decides how items match.
        /// </summary>
        private bool AreSetsEqual(ISet<string> first, ISet<string> second)
        {
            if (first == null)
            {
                return second == null;
            }

            if (second == null)
            {
                return false;
            }

            // A count difference settles inequality early, before any items are looked up.
            if (first.Count != second.Count)
            {
                return false;
            }

            // With equal counts, finding every item of first in second means both hold the same
            // items.
            foreach (var item in first)
            {
                if (!second.Contains(item))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
