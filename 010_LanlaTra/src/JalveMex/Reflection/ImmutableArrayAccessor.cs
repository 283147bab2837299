/*
 * Reads an immutable array of unknown element type through reflection, exposing whether it is
 * default, its length and its elements as objects. The constructor binds three public members
 * without a type check. A null or unbindable instance stops it early with every delegate left
 * null. Length and ItemRef consult IsDefault before touching the array, since a default array has
 * no backing storage.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public class ImmutableArrayAccessor : IObjectAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                return Instance != null &&
                       _isDefaultPropertyDelegate != null &&
                       _lengthPropertyDelegate != null &&
                       _itemRefMethodDelegate != null;
            }
        }

        public object Instance { get; set; }

        public int? Length
        {
            get
            {
                // Example: a default array, or one whose IsDefault getter was not bound, gives 0;
                // a bound three-element array gives 3; a missing Length getter gives null.
                if (_isDefaultPropertyDelegate != null && !_isDefaultPropertyDelegate())
                {
                    if (_lengthPropertyDelegate == null)
                    {
                        return null;
                    }
                    return _lengthPropertyDelegate();
                }
                return 0;
            }
        }

        public object ItemRef(int index)
        {
            if (_isDefaultPropertyDelegate != null && !_isDefaultPropertyDelegate())
            {
                if (_itemRefMethodDelegate == null)
                {
                    return null;
                }
                // The index is boxed into a one-element argument array because the bound method
                // delegate takes its parameters as object[].
                return _itemRefMethodDelegate(new object[] { index });
            }
            return null;
        }

        public ImmutableArrayAccessor(object instance)
        {
            Instance = instance;

            if (instance == null)
            {
                return;
            }

            // Skipping the type check lets any ImmutableArray<T> instantiation bind, since no
            // single closed type name matches them all.
            var accessor = Reflect.OnInstanceSkipTypeCheck(instance);
            if (!accessor.CanBind)
            {
                return;
            }

            _isDefaultPropertyDelegate = accessor
                                         .ForProperty("IsDefault", BindingFlags.Instance | BindingFlags.Public)
                                         .BuildGetValueDelegate<bool>();
            _lengthPropertyDelegate = accessor
                                      .ForProperty("Length", BindingFlags.Instance | BindingFlags.Public)
                                      .BuildGetValueDelegate<int>();
            _itemRefMethodDelegate = accessor
                                     .ForMethod("ItemRef", BindingFlags.Instance | BindingFlags.Public)
                                     .BuildDelegateWithParameters<object>();
        }

        private readonly Func<bool> _isDefaultPropertyDelegate;
        private readonly Func<int> _lengthPropertyDelegate;
        private readonly Func<object[], object> _itemRefMethodDelegate;
    }
}
