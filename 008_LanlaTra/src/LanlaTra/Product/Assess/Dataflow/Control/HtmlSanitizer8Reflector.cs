/*
 * Decides whether a sanitizer object still uses its default allow-lists. It compares six public
 * instance set properties with the same-named static properties of
 * Ganss.Xss.HtmlSanitizerDefaults, found in the sanitizer's own assembly. On the first call, the
 * object's type is reflected and the default sets are read once. Later calls reuse those accessors
 * and sets. If initialization reports an error, every call answers true, meaning the instance is
 * treated as default-configured.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
    public class HtmlSanitizer8Reflector : IHtmlSanitizer8Reflector
    {
        private readonly object _lock = new object();

        /// <summary>
        /// _initialized is volatile so the unlocked check in IsSanitizerUsingDefaultConfiguration
        /// sees the write made at the end of Initialize. _errorInitializing is only written under
        /// the lock.
        /// </summary>
        private volatile bool _initialized;
        private bool _errorInitializing;
        private PropertyInfo _allowedTagsProperty;
        private PropertyInfo _allowedSchemesProperty;
        private PropertyInfo _allowedAttributesProperty;
        private PropertyInfo _allowedUriAttributesProperty;
        private PropertyInfo _allowedCssProperty;
        private PropertyInfo _allowedClassesProperty;
        /// <summary>
        /// References to the default sets are obtained once, at initialization, and reused for
        /// every comparison afterwards.
        /// </summary>
        private ISet<string> _defaultAllowedTags;
        private ISet<string> _defaultAllowedSchemes;
        private ISet<string> _defaultAllowedAttributes;
        private ISet<string> _defaultAllowedUriAttributes;
        private ISet<string> _defaultAllowedCssProperties;
        private ISet<string> _defaultAllowedClasses;

        /// <summary>
        /// Determines if the given HtmlSanitizer instance is using the
        /// default configuration (i.e. not explicitly configured). We
        /// do this using reflection to avoid a built-in dependency.
        /// </summary>
        /// <param name="o">Instance of an HtmlSanitizer class</param>
        /// <returns>True if the sanitizer instance has default configuration, false otherwise</returns>
        public bool IsSanitizerUsingDefaultConfiguration(object o)
        {
            if (_errorInitializing)
            {
                return true;
            }

            // Initialize so we have the default ISets and have the reflected property accessors
            if (!_initialized)
            {
                // Exceptions from Initialize are logged and not rethrown. The method then relies
                // on the flags Initialize managed to set before the exception.
                try
                {
                    Initialize(o);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Error initializing {nameof(HtmlSanitizer8Reflector)}: {e}");
                }

                if (_errorInitializing)
                {
                    return true;
                }
            }

            // The 'as' cast yields null when the value is not an ISet<string>. AreSetsEqual treats
            // two nulls as equal, so a null value passes when the default is also null.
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
        /// The lock plus the re-check means that only the first caller to take the lock reflects.
        /// Callers queued behind it return immediately once _initialized is true.
        /// </summary>
        private void Initialize(object o)
        {
            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                var sanitizerType = o.GetType();

                // This type lookup returns null if the assembly has no type with that name.
                var defaultInstance = sanitizerType.Assembly.GetType("Ganss.Xss.HtmlSanitizerDefaults");

                // The || chain stops at the first lookup that fails. That sets the error flag and
                // returns with _initialized still false, so later calls take the error path at the
                // top of the public method.
                if (!TryGetInstanceProperty(sanitizerType, "AllowedTags", out _allowedTagsProperty) ||
                    !TryGetInstanceProperty(sanitizerType, "AllowedSchemes", out _allowedSchemesProperty) ||
                    !TryGetInstanceProperty(sanitizerType, "AllowedAttributes", out _allowedAttributesProperty) ||
                    !TryGetInstanceProperty(sanitizerType, "UriAttributes", out _allowedUriAttributesProperty) ||
                    !TryGetInstanceProperty(sanitizerType, "AllowedCssProperties", out _allowedCssProperty) ||
                    !TryGetInstanceProperty(sanitizerType, "AllowedClasses", out _allowedClassesProperty) ||
                    !TryGetStaticProperty(defaultInstance, "AllowedTags", out var allowedTagsStaticProperty) ||
                    !TryGetStaticProperty(defaultInstance, "AllowedSchemes", out var allowedSchemesStaticProperty) ||
                    !TryGetStaticProperty(defaultInstance, "AllowedAttributes", out var allowedAttributesStaticProperty) ||
                    !TryGetStaticProperty(defaultInstance, "UriAttributes", out var uriAttributesStaticProperty) ||
                    !TryGetStaticProperty(defaultInstance, "AllowedCssProperties", out var allowedCssStaticProperty) ||
                    !TryGetStaticProperty(defaultInstance, "AllowedClasses", out var allowedClassesStaticProperty))
                {
                    _errorInitializing = true;
                    return;
                }

                // Cache the current default sets since these can be updated after a program has started
                _defaultAllowedTags = allowedTagsStaticProperty.GetValue(null) as ISet<string>;
                _defaultAllowedSchemes = allowedSchemesStaticProperty.GetValue(null) as ISet<string>;
                _defaultAllowedAttributes = allowedAttributesStaticProperty.GetValue(null) as ISet<string>;
                _defaultAllowedUriAttributes = uriAttributesStaticProperty.GetValue(null) as ISet<string>;
                _defaultAllowedCssProperties = allowedCssStaticProperty.GetValue(null) as ISet<string>;
                _defaultAllowedClasses = allowedClassesStaticProperty.GetValue(null) as ISet<string>;
                
                Logger.Trace(() =>
                    $"HtmlSanitizerReflector initialized. Default set counts are tags:{_defaultAllowedTags?.Count}, schemes:{_defaultAllowedSchemes?.Count}, attributes:{_defaultAllowedAttributes?.Count}, URI attributes:{_defaultAllowedUriAttributes?.Count}, CSS properties:{_defaultAllowedCssProperties?.Count}, classes:{_defaultAllowedClasses?.Count}");

                // Set only after all six default sets are cached, so a thread that sees true reads
                // complete state.
                _initialized = true;
            }
        }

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
        /// Order-insensitive equality. For example, {"a","b"} vs {"b","a"} is true, and {"a"} vs
        /// {"a","b"} fails the count check. Equal counts plus every item of first found in second
        /// is enough for sets. Contains uses the second set's comparer, so case sensitivity follows
        /// that set.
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

            foreach (var item in first)
            {
                if (!second.Contains(item))
                {
                    return false;
                }
            }

            return true;
        }
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HtmlSanitizer8Reflector));
    }
}
