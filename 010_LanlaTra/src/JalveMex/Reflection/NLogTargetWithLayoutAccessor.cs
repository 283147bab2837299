using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Reads the layout of an NLog target (NLog.Targets.TargetWithLayout or a subclass), without a reference to NLog.
    /// </summary>
    public class NLogTargetWithLayoutAccessor
    {
        private readonly Func<object> _getLayoutDelegate;

        public bool IsFullyBound => Instance != null && _getLayoutDelegate != null;

        public object Instance { get; }

        public object Layout => _getLayoutDelegate?.Invoke();

        public NLogTargetWithLayoutAccessor(object instance)
        {
            Instance = instance;
            if (instance == null)
            {
                return;
            }

            var accessor = Reflect.OnDerivedInstance(instance, "NLog.Targets.TargetWithLayout");
            if (accessor.CanBind)
            {
                _getLayoutDelegate = accessor.ForProperty("Layout", BindingFlags.Instance | BindingFlags.Public).BuildGetValueDelegate<object>();
            }
        }
    }
}
