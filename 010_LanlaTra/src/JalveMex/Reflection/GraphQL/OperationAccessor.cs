/*
 * Wraps a GraphQL operation AST object, exposing its name, its operation type as text and its
 * selection set wrapped in a SelectionSetAccessor. A null instance, or one the builder cannot
 * bind, leaves every delegate null, so all three properties return null and IsFullyBound is false.
 * Otherwise each property read goes back to the wrapped object.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using static JalveMex.Product.Assess.RouteCoverage.GraphQL.GraphQLConstants;

namespace JalveMex.Reflection.GraphQL
{
	public class OperationAccessor : IObjectAccessor
	{
		private readonly Func<string> _getNameDelegate;
		private readonly Func<object> _getOperationTypeDelegate;
		private readonly Func<SelectionSetAccessor> _getSelectionSetDelegate;

		public bool IsFullyBound => _getNameDelegate != null && _getOperationTypeDelegate != null && _getSelectionSetDelegate != null;
		public object Instance { get; set; }
		public string Name => _getNameDelegate?.Invoke();
		public string OperationType
		{
			get
			{
				// The raw value is read as object and turned into text with ToString, whatever
				// type the property has. A missing delegate or a null value yields null.
				var operationTypeObj = _getOperationTypeDelegate?.Invoke();
                if (operationTypeObj == null)
                {
					return null;
				}
				return operationTypeObj.ToString();

			}
		}
		public SelectionSetAccessor SelectionSet => _getSelectionSetDelegate?.Invoke();

		public OperationAccessor(object instance)
		{
			Instance = instance;
			if(instance == null) 
			{
				return;
			}
			var reflectBuilder = Reflect.OnInstance(instance, OperationTypeName);
			if(!reflectBuilder.CanBind)
			{
				return;
			}
			_getNameDelegate = reflectBuilder.ForProperty("Name", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<string>(null);
			_getOperationTypeDelegate = reflectBuilder.ForProperty("OperationType", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate<object>(null);
			_getSelectionSetDelegate = reflectBuilder.ForProperty("SelectionSet", BindingFlags.Instance | BindingFlags.Public)
				.BuildGetValueDelegate(o => new SelectionSetAccessor(o));

		}
	}
}
