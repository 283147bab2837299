/*
 * Decides by reflection whether an HTML sanitizer object still uses its type's default
 * allow-lists, comparing six instance sets against six static default sets. The first call runs
 * Initialize on the runtime type of the object it is given, caches the six instance PropertyInfo
 * values, and reads the six defaults once. Every later call reads the instance sets through the
 * cached properties and compares each with its default using AreSetsEqual, stopping at the first
 * mismatch. If any property is missing, the error flag is set and each later call answers true
 * without more reflection.
 */
namespace LanlaTra.Product.Assess.DataFlow.Control
{
    using DalteNo.Logs;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class HtmlSanitizer7Reflector : IHtmlSanitizer7Reflector
    {
        /// <summary>
        /// Serializes Initialize so only one thread fills the cached properties and default sets.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Volatile because it is read outside the lock and written last in Initialize, so a reader
        /// that sees true also sees the cached fields already assigned.
        /// </summary>
        private volatile bool _initialized = false;
        /// <summary>
        /// Set only inside the lock when a property is missing, and never cleared, so such a type
        /// is not reflected on again.
        /// </summary>
        private bool _errorInitializing;
        private PropertyInfo _allowedTagsProperty;
        private PropertyInfo _allowedSchemesProperty;
        private PropertyInfo _allowedAttributesProperty;
        private PropertyInfo _allowedUriAttributesProperty;
        private PropertyInfo _allowedCssProperty;
        private PropertyInfo _allowedClassesProperty;
        /// <summary>
        /// Default sets are read once from the static properties and stay null when a value is not
        /// an ISet&lt;string&gt;.
        /// </summary>
        private ISet<string> _defaultAllowedTags;
        private ISet<string> _defaultAllowedSchemes;
        private ISet<string> _defaultAllowedAttributes;
        private ISet<string> _defaultAllowedUriAttributes;
        private ISet<string> _defaultAllowedCssProperties;
        private ISet<string> _defaultAllowedClasses;

        /// <summary>
        /// Answers true when all six sets match their defaults or when reflection could not be
        /// prepared; for example, an AllowedTags set holding one extra tag fails the count check
        /// and the method returns false.
        /// </summary>
        public bool IsSanitizerUsingDefaultConfiguration(object o)
        {
            if (_errorInitializing)
            {
                // avoid checking if initialized every time if it couldn't initialize
                return true;
            }

            if (!_initialized)
            {
                try
                {
                    this.Initialize(o);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Error initializing {nameof(HtmlSanitizer7Reflector)}: {e}");
                }
                // An exception leaves _initialized false, so this call answers true and the next
                // call tries Initialize again.
                if (!_initialized)
                {
                    return true;
                }
            }

            // The as cast yields null for a value that is not an ISet<string>, and AreSetsEqual
            // counts two nulls as equal.
            var allowedTags = this._allowedTagsProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedTags, this._defaultAllowedTags))
            {
                return false;
            }
            var allowedSchemes = this._allowedSchemesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedSchemes, this._defaultAllowedSchemes))
            {
                return false;
            }
            var allowedAttributes = this._allowedAttributesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedAttributes, this._defaultAllowedAttributes))
            {
                return false;
            }
            var allowedUriAttributes = this._allowedUriAttributesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedUriAttributes, this._defaultAllowedUriAttributes))
            {
                return false;
            }
            var allowedCss = this._allowedCssProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedCss, this._defaultAllowedCssProperties))
            {
                return false;
            }
            var allowedClasses = this._allowedClassesProperty.GetValue(o) as ISet<string>;
            if (!AreSetsEqual(allowedClasses, this._defaultAllowedClasses))
            {
                return false;
            }
            return true;
        }

        private void Initialize(object o)
        {
            lock (_lock)
            {
                // Second check under the lock, after the unlocked check in the caller, so two
                // racing threads initialize only once.
                if (_initialized) // avoid reinitializing in case two threads hit at once
                {
                    return;
                }
                var type = o.GetType();
                // The || chain short-circuits, so lookups stop at the first missing name and only
                // that name is logged; GetProperty can also throw AmbiguousMatchException, which
                // reaches the caller's catch.
                if (!this.TryGetInstanceProperty(type, "AllowedTags", out _allowedTagsProperty) ||
                    !this.TryGetInstanceProperty(type, "AllowedSchemes", out _allowedSchemesProperty) ||
                    !this.TryGetInstanceProperty(type, "AllowedAttributes", out _allowedAttributesProperty) ||
                    !this.TryGetInstanceProperty(type, "UriAttributes", out _allowedUriAttributesProperty) ||
                    !this.TryGetInstanceProperty(type, "AllowedCssProperties", out _allowedCssProperty) ||
                    !this.TryGetInstanceProperty(type, "AllowedClasses", out _allowedClassesProperty) ||
                    !this.TryGetStaticProperty(type, "DefaultAllowedTags", out var defaultAllowedTagsProperty) ||
                    !this.TryGetStaticProperty(type, "DefaultAllowedSchemes", out var defaultAllowedSchemesProperty) ||
                    !this.TryGetStaticProperty(type, "DefaultAllowedAttributes", out var defaultAllowedAttributesProperty) ||
                    !this.TryGetStaticProperty(type, "DefaultUriAttributes", out var defaultUriAttributesProperty) ||
                    !this.TryGetStaticProperty(type, "DefaultAllowedCssProperties", out var defaultAllowedCssProperty) ||
                    !this.TryGetStaticProperty(type, "DefaultAllowedClasses", out var defaultAllowedClassesProperty))
                {
                    // Returns with _initialized still false, so the caller answers true for this
                    // and every later call.
                    _errorInitializing = true;
                    return;
                }
                // GetValue(null) reads a static property, so no instance is needed for the
                // defaults.
                _defaultAllowedTags = defaultAllowedTagsProperty.GetValue(null) as ISet<string>;
                _defaultAllowedSchemes = defaultAllowedSchemesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedAttributes = defaultAllowedAttributesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedUriAttributes = defaultUriAttributesProperty.GetValue(null) as ISet<string>;
                _defaultAllowedCssProperties = defaultAllowedCssProperty.GetValue(null) as ISet<string>;
                _defaultAllowedClasses = defaultAllowedClassesProperty.GetValue(null) as ISet<string>;
                Logger.Trace(() => $"HtmlSanitizerReflector initialized. Default set counts are tags:{this._defaultAllowedTags?.Count}, schemes:{this._defaultAllowedSchemes?.Count}, attributes:{this._defaultAllowedAttributes?.Count}, URI attributes:{this._defaultAllowedUriAttributes?.Count}, CSS properties:{this._defaultAllowedCssProperties?.Count}, classes:{this._defaultAllowedClasses?.Count}");
                // Written last so no caller reads the cached fields before they are all set.
                _initialized = true;
            }
        }

        /// <summary>
        /// Looks only at public instance properties; a miss is logged at Debug and reported as
        /// false with a null property.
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

        private bool TryGetStaticProperty(Type sanitizerType, string name, out PropertyInfo property)
        {
            property = sanitizerType.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (property == null)
            {
                Logger.Debug("Error reflecting on HtmlSanitizer. Did not find static property: " + name);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Two sets are equal when they have the same count and every item of the first is in the
        /// second; for example, {a, b} against {a, c} has counts 2 and 2, but b is missing, so it
        /// returns false. Containment uses the second set's own comparer.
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
            if (first.Count != second.Count)
            {
                return false;
            }
            foreach (var str in first)
            {
                if (!second.Contains(str))
                {
                    return false;
                }
            }
            return true;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HtmlSanitizer7Reflector));
    }
}
