/*
 * Tells whether a Ganss.Xss HtmlSanitizer instance still has its default configuration. On the
 * first call, Initialize reflects on the instance's type for six public instance set properties.
 * It also reflects on HtmlSanitizerDefaults in the same assembly for six matching static
 * properties, and caches the static default sets. Each call then reads the six sets from the
 * instance and compares each with its default in a fixed order, returning false at the first
 * difference. If setup cannot finish, the answer is true. State belongs to each reflector
 * instance, and the lock in Initialize guards it.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
    public class HtmlSanitizer8Reflector : IHtmlSanitizer8Reflector
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Volatile because IsSanitizerUsingDefaultConfiguration reads it outside the lock. It is
        /// set only after every field below has been filled.
        /// </summary>
        private volatile bool _initialized;
        /// <summary>
        /// Set when a property is missing and never cleared, so setup is not attempted again.
        /// </summary>
        private bool _errorInitializing;

        /// <summary>
        /// These describe instance properties on the sanitizer's runtime type and are read from
        /// each object passed in.
        /// </summary>
        private PropertyInfo _allowedTagsProperty;
        private PropertyInfo _allowedSchemesProperty;
        private PropertyInfo _allowedAttributesProperty;
        private PropertyInfo _allowedUriAttributesProperty;
        private PropertyInfo _allowedCssProperty;
        private PropertyInfo _allowedClassesProperty;

        /// <summary>
        /// These are the default values, read once from the static properties and used for every
        /// later comparison.
        /// </summary>
        private ISet<string> _defaultAllowedTags;
        private ISet<string> _defaultAllowedSchemes;
        private ISet<string> _defaultAllowedAttributes;
        private ISet<string> _defaultAllowedUriAttributes;
        private ISet<string> _defaultAllowedCssProperties;
        private ISet<string> _defaultAllowedClasses;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HtmlSanitizer8Reflector));

        public bool IsSanitizerUsingDefaultConfiguration(object o)
        {
            // A failed setup is reported as the default configuration (true).
            while (_errorInitializing)
            {
                return true;
            }

            // The break makes this loop act as a single if, so Initialize is tried at most once
            // per call.
            while (_initialized == false)
            {
                try
                {
                    // An exception here leaves both flags unset. The next call will therefore try
                    // Initialize again.
                    Initialize(o);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Error initializing {nameof(HtmlSanitizer8Reflector)}: {e}");
                }

                break;
            }

            // Reached after a missing property or a caught exception. Both cases answer true.
            if (_errorInitializing || _initialized == false)
            {
                return true;
            }

            // If a property value is not an ISet<string>, the cast gives null. That matches only
            // if the cached default is also null.
            var allowedTags = _allowedTagsProperty.GetValue(o) as ISet<string>;
            if (AreSetsEqual(allowedTags, _defaultAllowedTags) == false)
            {
                return false;
            }

            // The sets are checked in a fixed order, and the first set that differs ends the
            // method with false.
            var allowedSchemes = _allowedSchemesProperty.GetValue(o) as ISet<string>;
            if (AreSetsEqual(allowedSchemes, _defaultAllowedSchemes) == false)
            {
                return false;
            }

            var allowedAttributes = _allowedAttributesProperty.GetValue(o) as ISet<string>;
            if (AreSetsEqual(allowedAttributes, _defaultAllowedAttributes) == false)
            {
                return false;
            }

            var allowedUriAttributes = _allowedUriAttributesProperty.GetValue(o) as ISet<string>;
            if (AreSetsEqual(allowedUriAttributes, _defaultAllowedUriAttributes) == false)
            {
                return false;
            }

            var allowedCss = _allowedCssProperty.GetValue(o) as ISet<string>;
            if (AreSetsEqual(allowedCss, _defaultAllowedCssProperties) == false)
            {
                return false;
            }

            var allowedClasses = _allowedClassesProperty.GetValue(o) as ISet<string>;
            if (AreSetsEqual(allowedClasses, _defaultAllowedClasses) == false)
            {
                return false;
            }

            // All six sets matched their defaults.
            return true;
        }

        private void Initialize(object o)
        {
            lock (_lock)
            {
                // Checked again under the lock because another thread may have finished setup.
                while (_initialized)
                {
                    return;
                }

                // A null argument throws here, and the caller catches it without setting
                // _errorInitializing.
                var instanceType = o.GetType();
                // If this type is absent, staticType is null and the first static lookup throws.
                // The caller catches that as well, and setup is retried on the next call.
                var staticType = instanceType.Assembly.GetType("Ganss.Xss.HtmlSanitizerDefaults");

                // A missing instance property marks setup as failed for good, and the remaining
                // lookups are skipped.
                if (!TryGetInstanceProperty(instanceType, "AllowedTags", out _allowedTagsProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetInstanceProperty(instanceType, "AllowedSchemes", out _allowedSchemesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetInstanceProperty(instanceType, "AllowedAttributes", out _allowedAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                // Both the instance and the static lookups use the name UriAttributes for this
                // pair.
                if (!TryGetInstanceProperty(instanceType, "UriAttributes", out _allowedUriAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetInstanceProperty(instanceType, "AllowedCssProperties", out _allowedCssProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetInstanceProperty(instanceType, "AllowedClasses", out _allowedClassesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                // The static properties of the defaults type supply the reference sets.
                if (!TryGetStaticProperty(staticType, "AllowedTags", out var allowedTagsProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetStaticProperty(staticType, "AllowedSchemes", out var allowedSchemesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetStaticProperty(staticType, "AllowedAttributes", out var allowedAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetStaticProperty(staticType, "UriAttributes", out var allowedUriAttributesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetStaticProperty(staticType, "AllowedCssProperties", out var allowedCssProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                if (!TryGetStaticProperty(staticType, "AllowedClasses", out var allowedClassesProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                // A null target is passed because these are static properties.
                _defaultAllowedTags = allowedTagsProperty.GetValue(null) as ISet<string>;
                _defaultAllowedSchemes = allowedSchemesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedAttributes = allowedAttributesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedUriAttributes = allowedUriAttributesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedCssProperties = allowedCssProperty.GetValue(null) as ISet<string>;
                _defaultAllowedClasses = allowedClassesProperty.GetValue(null) as ISet<string>;

                Logger.Trace(() => $"HtmlSanitizerReflector initialized. Default set counts are tags:{_defaultAllowedTags?.Count}, schemes:{_defaultAllowedSchemes?.Count}, attributes:{_defaultAllowedAttributes?.Count}, URI attributes:{_defaultAllowedUriAttributes?.Count}, CSS properties:{_defaultAllowedCssProperties?.Count}, classes:{_defaultAllowedClasses?.Count}");

                // Set last, so a caller that sees true also sees all twelve fields filled.
                _initialized = true;
            }
        }

        /// <summary>
        /// Looks only for public instance properties. A miss is logged at debug level and returns
        /// false.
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
        /// Looks only for public static properties on the defaults type.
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
        /// Two nulls count as equal, and exactly one null counts as unequal. Otherwise the counts
        /// must match and every item of first must be in second. For example, {a,b} and {b,a} are
        /// equal. {a,b} and {a,c} have the same count, but b is not in the second set, so they are
        /// unequal. Contains follows the second set's own comparer.
        /// </summary>
        private bool AreSetsEqual(ISet<string> first, ISet<string> second)
        {
            // handle null values
            if (first == null)
            {
                return second == null;
            }
            else if (second == null)
            {
                return false;
            }

            // if not the same number of items, then we can fail early
            if (first.Count != second.Count)
            {
                return false;
            }

            // Because the counts are equal, containment in one direction is enough to prove
            // equality.
            using (var enumerator = first.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var current = enumerator.Current;
                    if (!second.Contains(current))
                    {
                        return false; //finding one item out of place makes the sets unequal
                    }
                }
            }

            return true;
        }
    } //class
} //namespace
