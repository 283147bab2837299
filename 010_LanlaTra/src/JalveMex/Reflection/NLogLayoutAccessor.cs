using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Reads the layout renderers of an NLog simple layout (NLog.Layouts.SimpleLayout or a subclass), without a reference to NLog.
    /// </summary>
    public class NLogLayoutAccessor
    {
        private readonly Func<object> _getRenderersDelegate;

        public bool IsFullyBound => Instance != null && _getRenderersDelegate != null;

        public object Instance { get; }

        public object Renderers => _getRenderersDelegate?.Invoke();

        public NLogLayoutAccessor(object instance)
        {
            Instance = instance;
            if (instance == null)
            {
                return;
            }

            var accessor = Reflect.OnDerivedInstance(instance, "NLog.Layouts.SimpleLayout");
            if (accessor.CanBind)
            {
                _getRenderersDelegate = accessor.ForProperty("Renderers", BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<object>();
            }
        }
    }
}
