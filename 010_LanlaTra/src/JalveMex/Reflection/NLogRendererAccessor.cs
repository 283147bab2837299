using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Reads the inner layout of an NLog wrapper layout renderer (NLog.LayoutRenderers.Wrappers.WrapperLayoutRendererBase or a subclass), without a reference to NLog.
    /// </summary>
    public class NLogRendererAccessor
    {
        private readonly Func<object> _getInnerDelegate;

        public bool IsFullyBound => Instance != null && _getInnerDelegate != null;

        public object Instance { get; }

        public object Inner => _getInnerDelegate?.Invoke();

        public NLogRendererAccessor(object instance)
        {
            Instance = instance;
            if (instance == null)
            {
                return;
            }

            var accessor = Reflect.OnDerivedInstance(instance, "NLog.LayoutRenderers.Wrappers.WrapperLayoutRendererBase");
            if (accessor.CanBind)
            {
                _getInnerDelegate = accessor.ForProperty("Inner", BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<object>();
            }
        }
    }
}
