/*
 * Wraps an object checked against the full type name System.Reflection.MethodInfo; no delegate is
 * bound from it.
 */
using System.Reflection;

namespace LanlaTra.Reflection
{
	public class MethodInfoAccessor : IMethodInfoAccessor
	{
		private static readonly string TypeName = "System.Reflection.MethodInfo";

		/// <summary>
		/// Reports bound whenever an instance is held, since nothing else needs binding.
		/// </summary>
		public bool IsFullyBound => this.Instance != null;

		public object Instance { get; set; }

		public MethodInfoAccessor(IObjectAccessorFactory objectAccessorFactory, object instance)
		{
			this.Instance = instance;

			if (this.Instance != null)
			{
				var reflect = Reflect.OnInstance(instance, TypeName);

				if (reflect.CanBind)
				{
				}
			}
		}
	}
}
