/*
 * Wraps three opaque objects (a serializer, its contract resolver and a property) behind
 * caller-supplied delegates, so their settings can be read without knowing their types at compile
 * time. Navigation runs from serializer to resolver to contract: GetContractResolver passes the
 * object its delegate returns to a factory that builds a JsonContractResolverAccessor, and that
 * accessor's ResolveContract passes the per-type result to another factory. Each getter returns
 * null when its delegate was not supplied, so an accessor can be built with only the delegates
 * available. Fields are readonly, and every call invokes the delegate again on the stored
 * instance.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators.JsonNet {

	public class JsonContractResolverAccessor {
		private readonly Object                 _instance;
		/// <summary>
		/// Receives the stored resolver object and a type and returns the raw contract object; a
		/// null result makes ResolveContract return null.
		/// </summary>
		private readonly Func<Object, Type, Object>   _resolveContractAccessor;
		private readonly Func<Object, Contracts.JsonContractTypeAccessor> _jsonContractAccessorFactory;

		public JsonContractResolverAccessor( Object instance, 
		                                     Func<Object, Type, Object> resolveContractAccessor,
		                                     Func<Object, Contracts.JsonContractTypeAccessor> jsonContractAccessorFactory ) {
			_instance = instance;
			_resolveContractAccessor = resolveContractAccessor;
			_jsonContractAccessorFactory = jsonContractAccessorFactory;
		}

		/// <summary>
		/// Returns null when the resolve delegate is absent or yields null. The factory is called
		/// only with a non-null contract object, but it is invoked without a null check, so it must
		/// be set whenever a contract can be found.
		/// </summary>
		public Contracts.JsonContractTypeAccessor  ResolveContract( Type type ) {
			var contractInstance = _resolveContractAccessor?.Invoke( _instance, type );
			if( contractInstance != null ) {
                return _jsonContractAccessorFactory( contractInstance );
			}

			return null;
		}
	}

	public class JsonPropertyAccessor {
		private readonly Object               _instance;
		private readonly Func<Object, string> _jsonPropertyNameAccessor;                  
		private readonly Func<Object, Type>   _jsonPropertyTypeAccessor;                  
		/// <summary>
		/// These delegates return int? themselves, so a null from the getters below can mean either
		/// that no delegate was given or that the delegate produced no value.
		/// </summary>
		private readonly Func<Object, int?> _jsonPropertyTypeNameHandlingAccessor;
		private readonly Func<Object, int?> _jsonPropertyItemTypeNameHandlingAccessor;


		public JsonPropertyAccessor( Object instance,
			                         Func<Object, string> jsonPropertyNameAccessor,
		                             Func<Object, Type> jsonPropertyTypeAccessor,
		                             Func<Object, int?> jsonPropertyTypeNameHandlingAccessor,
		                             Func<Object, int?> jsonPropertyItemTypeNameHandlingAccessor ) {
			_instance = instance;
			_jsonPropertyNameAccessor = jsonPropertyNameAccessor;
			_jsonPropertyTypeAccessor = jsonPropertyTypeAccessor;
			_jsonPropertyTypeNameHandlingAccessor = jsonPropertyTypeNameHandlingAccessor;
			_jsonPropertyItemTypeNameHandlingAccessor = jsonPropertyItemTypeNameHandlingAccessor;
		}

		public String  GetPropertyName() {
			if ( _jsonPropertyNameAccessor == null ) {
				return null;
			}

			return _jsonPropertyNameAccessor( _instance );
		}

		public Type  GetPropertyType() {
			if( _jsonPropertyTypeAccessor == null ) {
				return null;
			}

			return _jsonPropertyTypeAccessor( _instance );
		}

		public Int32? GetTypeNameHandling() {
			if( _jsonPropertyTypeNameHandlingAccessor == null ) {
				return null;
			}

			return _jsonPropertyTypeNameHandlingAccessor( _instance );
		}

		public Int32? GetItemTypeNameHandling() {
			if( _jsonPropertyItemTypeNameHandlingAccessor == null ) {
				return null;
			}

			return _jsonPropertyItemTypeNameHandlingAccessor( _instance );
		}
	}


	public class JsonSerializerAccessor {
		private readonly Object                         _instance;
		private readonly Func<Object, Object>           _modernBinderAccessor;
		private readonly Func<Object, Object>           _legacyBinderAccessor;
		/// <summary>
		/// This delegate returns a plain Int32, so GetTypeNameHandling yields null only when the
		/// delegate was not supplied; a returned 0 stays 0.
		/// </summary>
		private readonly Func<Object, Int32>            _typeNameHandlingAccessor;
		private readonly Func<Object, Object>           _contractResolverAccessor;
		private readonly Func<Object, JsonContractResolverAccessor>  _contractResolverAccessorFactory;

		public JsonSerializerAccessor( Object instance,
		                               Func<Object, Object> modernBinderAccessor,
		                               Func<Object, Object> legacyBinderAccessor,
		                               Func<Object, Int32> typeNameHandlingAccessor,
		                               Func<Object, Object> contractResolverAccessor,
			                          Func<Object, JsonContractResolverAccessor> contractResolverAccessorFactory ) {
			_instance = instance;
			_modernBinderAccessor = modernBinderAccessor;
			_legacyBinderAccessor = legacyBinderAccessor;
			_typeNameHandlingAccessor = typeNameHandlingAccessor;
			_contractResolverAccessor = contractResolverAccessor;
			_contractResolverAccessorFactory = contractResolverAccessorFactory;
		}

		/// <summary>
		/// Reads the binder from the modern slot only, with no fallback to GetBinder, so a caller
		/// that accepts either binder must query both.
		/// </summary>
		public Object GetSerializationBinder() {
			if ( _modernBinderAccessor == null ) {
				return null;
			}

			return _modernBinderAccessor( _instance );
		}

		public Object GetBinder() {
			if ( _legacyBinderAccessor == null ) {
				return null;
			}

			return _legacyBinderAccessor( _instance );
		}

		public Int32? GetTypeNameHandling() {
			if ( _typeNameHandlingAccessor == null ) {
				return null;
			}

			return _typeNameHandlingAccessor( _instance );
		}

		/// <summary>
		/// A missing delegate and a null resolver object both give null, and the factory is then
		/// skipped. If the delegate returns an object R, the result is the accessor the factory
		/// builds around R, and the factory must be non-null in that case.
		/// </summary>
		public JsonContractResolverAccessor GetContractResolver() {
			var contractResolverInstance = _contractResolverAccessor?.Invoke( _instance );
			if ( contractResolverInstance != null ) {
				return _contractResolverAccessorFactory( contractResolverInstance );
			}

			return null;
		}
	}
}
