using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.Control
{
	/// <summary>
	/// Reflects on an HtmlSanitizer and gets its allowed* lists.
	/// Provides functionality to check if HtmlSanitizer is using default lists which we are and if it
	/// is not for whatever reason we fall back to data propagation so its still a safe 'sanitizer' although will
	/// have the problem of not actually sanitizing anything anymore.
	/// </summary>
	public class HtmlSanitizerReflector : IHtmlSanitizerReflector
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HtmlSanitizerReflector));

		/// <summary>
		/// Preventing multiple callbacks from calling Initialize.
		/// </summary>
		private readonly object _lock = new object();

		/// <summary>
		/// Set to true by Intialize.
		/// </summary>
		private volatile bool _initialized = false;
		/// <summary>
		/// Should be set to check for default, handles no initialization.
		/// </summary>
		private bool _errorInitializing = false;

		/// <summary>
		/// Properties we are getting from the HtmlSanitizer itself.
		/// </summary>
		private PropertyInfo _allowedTagsProperty;
		private PropertyInfo _allowedSchemesProperty;
		private PropertyInfo _allowedAttributesProperty;
		private PropertyInfo _allowedUriAttributesProperty;
		private PropertyInfo _allowedCssProperty;
		private PropertyInfo _allowedClassesProperty;

		/// <summary>
		/// Properties we are getting from the HtmlSanitizer static defaults.
		/// </summary>
		private ISet<string> _defaultAllowedTags;
		private ISet<string> _defaultAllowedSchemes;
		private ISet<string> _defaultAllowedAttributes;
		private ISet<string> _defaultAllowedUriAttributes;
		private ISet<string> _defaultAllowedCssProperties;
		private ISet<string> _defaultAllowedClasses;

		/// <summary>
		/// Returns true whenever the configuration cannot be inspected, so those cases get the
		/// sanitizer rule; false only when a reflected set differs from its static default.
		/// </summary>
		public bool IsSanitizerUsingDefaultConfiguration(object o)
		{
			if (_errorInitializing)
			{
				// We can do nothing about this.
				return true;
			}
			// The volatile flag lets callers skip the lock after a successful Initialize.
			if (!_initialized)
			{
				try
				{
					Initialize(o);
				}
				catch (Exception e)
				{
					Logger.Error(e, $"Error initializing HtmlSanitizerReflector: {e}");
				}
			}
			// Initialize may exit early without setting either flag when a default value cannot be
			// read as ISet<string>, so both flags are checked again.
			if (_errorInitializing || !_initialized)
			{
				return true;
			}

			// Each check stops at the first list that differs from its default, so later
			// properties are not read.
			ISet<string> allowedTags = _allowedTagsProperty.GetValue(o) as ISet<string>;
			if (!AreSetsEqual(allowedTags, _defaultAllowedTags))
			{
				return false;
			}
			ISet<string> allowedSchemes = _allowedSchemesProperty.GetValue(o) as ISet<string>;
			if (!AreSetsEqual(allowedSchemes, _defaultAllowedSchemes))
			{
				return false;
			}
			ISet<string> allowedAttributes = _allowedAttributesProperty.GetValue(o) as ISet<string>;
			if (!AreSetsEqual(allowedAttributes, _defaultAllowedAttributes))
			{
				return false;
			}
			ISet<string> allowedUriAttributes = _allowedUriAttributesProperty.GetValue(o) as ISet<string>;
			if (!AreSetsEqual(allowedUriAttributes, _defaultAllowedUriAttributes))
			{
				return false;
			}
			ISet<string> allowedCss = _allowedCssProperty.GetValue(o) as ISet<string>;
			if (!AreSetsEqual(allowedCss, _defaultAllowedCssProperties))
			{
				return false;
			}
			ISet<string> allowedCssClasses = _allowedClassesProperty.GetValue(o) as ISet<string>;
			if (!AreSetsEqual(allowedCssClasses, _defaultAllowedClasses))
			{
				return false;
			}

			return true;
		}

		private void Initialize(object o)
		{
			lock (_lock)
			{
				// Checked again inside the lock because another thread may have finished
				// Initialize while this one waited.
				if (_initialized)
				{
					return;
				}
				// The property lookups run against the runtime type of the first instance seen,
				// and those cached PropertyInfo objects are used for every later instance.
				var sanitizerType = o.GetType();
				// If any of these properties do not exist, we do not have the properties that we need (eg. API change or something else)
				// and we should just return true for default configuration
				if (!TryGetInstanceProperty(sanitizerType, "AllowedTags", out _allowedTagsProperty)) { return; }
				if (!TryGetInstanceProperty(sanitizerType, "AllowedSchemes", out _allowedSchemesProperty)) { return; }
				if (!TryGetInstanceProperty(sanitizerType, "AllowedAttributes", out _allowedAttributesProperty)) { return; }
				if (!TryGetInstanceProperty(sanitizerType, "UriAttributes", out _allowedUriAttributesProperty)) { return; }
				if (!TryGetInstanceProperty(sanitizerType, "AllowedCssProperties", out _allowedCssProperty)) { return; }
				if (!TryGetInstanceProperty(sanitizerType, "AllowedClasses", out _allowedClassesProperty)) { return; }

				// The defaults are static properties and are read once with a null target.
				if (!TryGetStaticProperty(sanitizerType, "DefaultAllowedTags", out PropertyInfo defaultAllowedTags)) { return; }
				if (!TryGetStaticProperty(sanitizerType, "DefaultAllowedSchemes", out PropertyInfo defaultAllowedSchemes)) { return; }
				if (!TryGetStaticProperty(sanitizerType, "DefaultAllowedAttributes", out PropertyInfo defaultAllowedAttributes)) { return; }
				if (!TryGetStaticProperty(sanitizerType, "DefaultUriAttributes", out PropertyInfo defaultUriAttributes)) { return; }
				if (!TryGetStaticProperty(sanitizerType, "DefaultAllowedCssProperties", out PropertyInfo defaultAllowedCssProperties)) { return; }
				if (!TryGetStaticProperty(sanitizerType, "DefaultAllowedClasses", out PropertyInfo defaultAllowedCssClasses)) { return; }

				// A default value that is not an ISet<string> is stored as null, and AreSetsEqual
				// then matches only a null instance list.
				_defaultAllowedTags = defaultAllowedTags.GetValue(null) as ISet<string>;
				_defaultAllowedSchemes = defaultAllowedSchemes.GetValue(null) as ISet<string>;
				_defaultAllowedAttributes = defaultAllowedAttributes.GetValue(null) as ISet<string>;
				_defaultAllowedUriAttributes = defaultUriAttributes.GetValue(null) as ISet<string>;
				_defaultAllowedCssProperties = defaultAllowedCssProperties.GetValue(null) as ISet<string>;
				_defaultAllowedClasses = defaultAllowedCssClasses.GetValue(null) as ISet<string>;
				Logger.Trace(() => $"HtmlSanitizerReflector initialized. Default set counts are tags:{_defaultAllowedTags?.Count}, schemes:{_defaultAllowedSchemes?.Count}, attributes:{_defaultAllowedAttributes?.Count}, URI attributes:{_defaultAllowedUriAttributes?.Count}, CSS properties:{_defaultAllowedCssProperties?.Count}, classes:{_defaultAllowedClasses?.Count}");
				// Set last, so no other thread sees the flag before every field above is filled.
				_initialized = true;
			}
		}

		private bool TryGetInstanceProperty(Type sanitizerType, string name, out PropertyInfo property)
		{
			property = sanitizerType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
			if (property == null)
			{
				Logger.Debug("Error reflecting on HtmlSanitizer. Did not find property: " + name);
				_errorInitializing = true;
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
				_errorInitializing = true;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Order-independent comparison: two nulls match, and one null against a non-null never
		/// matches.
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
			// With equal counts and every element of first contained in second, the sets hold the
			// same members under second's comparer.
			if (first.Count != second.Count)
			{
				return false;
			}
			foreach (string s in first)
			{
				if (!second.Contains(s))
				{
					return false;
				}
			}
			return true;
		}
	}
}
