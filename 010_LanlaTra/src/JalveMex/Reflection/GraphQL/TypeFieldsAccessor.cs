/*
 * Adapts a collection of field definitions to an enumerator of FieldTypeAccessor. It calls the
 * wrapped object's public GetEnumerator through reflection and copies the items into a new list on
 * every call.
 */
using LanlaTra.Utilities.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace JalveMex.Reflection.GraphQL
{
	public class TypeFieldsAccessor : IObjectAccessor
	{
		private readonly Func<IEnumerator<FieldTypeAccessor>> _getEnumeratorDelegate;

		public bool IsFullyBound => _getEnumeratorDelegate != null;

		public object Instance { get; set; }

		public IEnumerator<FieldTypeAccessor> GetEnumerator() => _getEnumeratorDelegate?.Invoke();

		public TypeFieldsAccessor(object instance)
		{
			Instance = instance;
			
			var enumeratorBuilder = Reflect.OnInstanceSkipTypeCheck(Instance)
				.ForMethod("GetEnumerator", BindingFlags.Instance | BindingFlags.Public);

			_getEnumeratorDelegate = enumeratorBuilder
				.BuildDelegate(o =>
				{
					var fields = new List<FieldTypeAccessor>();
					var type = o.GetType().FullName;
					// The returned enumerator's FullName must start with the List enumerator over
					// GraphQL.Types.FieldType. Anything else, or a failed cast to
					// IEnumerator<object>, yields an enumerator over an empty list rather than
					// null.
					if (type != null && 
							type.StartsWith("System.Collections.Generic.List`1+Enumerator[[GraphQL.Types.FieldType"))
					{
						var enumerator = o as IEnumerator<Object>;
						if(enumerator == null)
						{
							return (IEnumerator<FieldTypeAccessor>)fields.GetEnumerator();
						}

						while (enumerator.MoveNext())
						{
							fields.Add(new FieldTypeAccessor(enumerator.Current));
						}
					}

					return (IEnumerator<FieldTypeAccessor>)fields.GetEnumerator();
				});
		}
	}
}
