/*
 * Exposes a property's name, type and two type-name-handling settings, each read from an untyped
 * instance through its own injected delegate. Every getter returns null when its delegate is null,
 * so callers see an unreadable value the same way as an absent one.
 */
using System;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet
{
	public class JsonPropertyAccessor
	{
		private readonly object _instance;
		private readonly Func<object, string> _jsonPropertyNameAccessor;
		private readonly Func<object, Type> _jsonPropertyTypeAccessor;
		/// <summary>
		/// Type-name-handling settings come back as nullable ints, where null covers both an unset
		/// value and a missing delegate.
		/// </summary>
		private readonly Func<object, int?> _jsonPropertyTypeNameHandlingAccessor;
		private readonly Func<object, int?> _jsonPropertyItemTypeNameHandlingAccessor;

		public JsonPropertyAccessor(object instance, Func<object, string> jsonPropertyNameAccessor, Func<object, Type> jsonPropertyTypeAccessor, Func<object, int?> jsonPropertyTypeNameHandlingAccessor, Func<object, int?> jsonPropertyItemTypeNameHandlingAccessor)
		{
			_instance = instance;
			_jsonPropertyNameAccessor = jsonPropertyNameAccessor;
			_jsonPropertyTypeAccessor = jsonPropertyTypeAccessor;
			_jsonPropertyTypeNameHandlingAccessor = jsonPropertyTypeNameHandlingAccessor;
			_jsonPropertyItemTypeNameHandlingAccessor = jsonPropertyItemTypeNameHandlingAccessor;
		}

		public string GetPropertyName()
		{
			return _jsonPropertyNameAccessor?.Invoke(_instance) ?? null;
		}

		public Type GetPropertyType()
		{
			return _jsonPropertyTypeAccessor?.Invoke(_instance) ?? null;
		}

		public int? GetTypeNameHandling()
		{
			return _jsonPropertyTypeNameHandlingAccessor?.Invoke(_instance) ?? null;
		}

		public int? GetItemTypeNameHandling()
		{
			// Reads the item-level setting through its own delegate, apart from the property-level
			// one returned by GetTypeNameHandling.
			return _jsonPropertyItemTypeNameHandlingAccessor?.Invoke(_instance) ?? null;
		}
	}
}
