/*
 * Exposes the name, type and two type-name-handling settings of an opaque property object. Each
 * getter calls a delegate supplied at construction, passing it the wrapped instance. Any delegate
 * may be null, and then the matching getter returns null instead of throwing, so callers must
 * treat null as unknown.
 */
#nullable enable
namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet {
	public class JsonPropertyAccessor {
		private readonly object inner;

		private readonly System.Func<object, string?>? jsonPropertyNameAccessor;
		private readonly System.Func<object, System.Type?>? jsonPropertyTypeAccessor;
		/// <summary>
		/// Both type-name-handling settings travel as nullable ints. A null result means either
		/// that no delegate was given or that the delegate itself returned null.
		/// </summary>
		private readonly System.Func<object, int?>? jsonPropertyTypeNameHandlingAccessor;
		private readonly System.Func<object, int?>? jsonPropertyItemTypeNameHandlingAccessor;

		public JsonPropertyAccessor(object instance,
			System.Func<object, string?>? jsonPropertyNameAccessor,
			System.Func<object, System.Type?>? jsonPropertyTypeAccessor,
			System.Func<object, int?>? jsonPropertyTypeNameHandlingAccessor,
			System.Func<object, int?>? jsonPropertyItemTypeNameHandlingAccessor
			) {
			this.jsonPropertyNameAccessor = jsonPropertyNameAccessor;
			this.jsonPropertyTypeAccessor = jsonPropertyTypeAccessor;
			this.jsonPropertyTypeNameHandlingAccessor = jsonPropertyTypeNameHandlingAccessor;
			this.jsonPropertyItemTypeNameHandlingAccessor = jsonPropertyItemTypeNameHandlingAccessor;
			inner = instance;
		}

		public string? GetPropertyName() {
			var propertyNameAccessor = jsonPropertyNameAccessor;
			if (propertyNameAccessor is null) {
				return null;
			}
			return propertyNameAccessor(inner);
		}

		public System.Type? GetPropertyType() {
			var propertyTypeAccessor = jsonPropertyTypeAccessor;
			if (propertyTypeAccessor is null) {
				return null;
			}
			return propertyTypeAccessor(inner);
		}

		public int? GetTypeNameHandling() {
			var jsonPropertyTypeNameHandlingAccessorToUse = jsonPropertyTypeNameHandlingAccessor;
			if (jsonPropertyTypeNameHandlingAccessorToUse is null) {
				return null;
			}
			return jsonPropertyTypeNameHandlingAccessorToUse(inner);
		}

		/// <summary>
		/// Reads the item-level setting through its own delegate, separate from
		/// GetTypeNameHandling, so one of the two can be null while the other has a value.
		/// </summary>
		public int? GetItemTypeNameHandling() {
			var jsonPropertyItemTypeNameHandlingAccessorToUse = jsonPropertyItemTypeNameHandlingAccessor;
			if (jsonPropertyItemTypeNameHandlingAccessorToUse is null) {
				return null;
			}
			return jsonPropertyItemTypeNameHandlingAccessorToUse(inner);
		}
	}
}
