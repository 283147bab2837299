using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// Accessor class for working with .NET <see cref="System.Threading.Tasks.Task"/> objects reflectively.
    /// These objects are commonly accessed using the property `Result`
    /// </summary>
    /// <typeparam name="T">The type to be accessed as the Result. Typically some other Accessor type </typeparam>
    public class TaskAccessor<T> : IObjectAccessor where T : IObjectAccessor
    {
        private readonly Func<T> _getResultDelegate;

        /// <summary>
        /// Both an instance and a built delegate are needed; a null instance or a missing Result
        /// property leaves this false.
        /// </summary>
        public bool IsFullyBound => Instance != null && _getResultDelegate != null;

        public object Instance { get; set; }

        /// <summary>
        /// Returns default instead of throwing when nothing could be bound, so callers must check
        /// IsFullyBound or handle default.
        /// </summary>
        public T Result => _getResultDelegate != null ? _getResultDelegate() : default;

        /// <summary>
        /// Constructor which builds an appropriate delegate using parameters.
        /// </summary>
        /// <param name="instance">the reflected value of a <see cref="System.Threading.Tasks.Task"/> object</param>
        /// <param name="resultFactory">
        /// A callback to turn the resultant object into a specific Accessor object for the object
        /// </param>
        public TaskAccessor(object instance, Func<object, T> resultFactory)
        {
            Instance = instance;

            if (instance != null)
            {
                // The type check is skipped so any object can be passed in; a missing Result
                // property simply leaves the delegate null.
                var reflector = Reflect.OnInstanceSkipTypeCheck(instance);

                if (reflector.CanBind)
                {
                    // Reading Result through reflection blocks until the task finishes and
                    // rethrows its failure, as Task.Result does.
                    _getResultDelegate = reflector.ForProperty("Result", BindingFlags.Instance | BindingFlags.Public)
                                                  .BuildGetValueDelegate(resultFactory);
                }
            }
        }
    }
}
