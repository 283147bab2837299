using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// Object accessor of a task that supports awaitable <see cref="System.Threading.Tasks.Task" /> objects.
    /// </summary>
    /// <typeparam name="T">Type of the resulting value of the task (non-generic objects yield the
    /// <see cref="T:System.Threading.Tasks.VoidTaskResult" />).</typeparam>
    public class TaskAccessor<T> : IObjectAccessor
    where T : IObjectAccessor
    {
        private readonly Func<T> _getResultDelegate;

        /// <summary>
        /// Gets a value indicating whether this instance and all of its properties are bound to reflected information.
        /// </summary>
        /// <value>true if this instance and all of its properties are reflected; otherwise, false.</value>
        public bool IsFullyBound => Instance != null && _getResultDelegate != null;

        /// <summary>
        /// Gets or sets the reflected object.
        /// </summary>
        /// <value>The reflected object.</value>
        public object Instance { get; set; }

        /// <summary>
        /// Gets the result of the awaited task and wraps it in another object accessor.
        /// </summary>
        /// <value>The resulting value of the task wrapped in another object accessor.</value>
        public T Result
        {
            get
            {
                if (_getResultDelegate != null)
                {
                    return _getResultDelegate();
                }

                return default;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskAccessor{T}"/> class.
        /// </summary>
        /// <param name="instance">object of a reflected task.</param>
        /// <param name="resultFactory">converter function for the task's resulting object.</param>
        public TaskAccessor(object instance, Func<object, T> resultFactory)
        {
            Instance = instance;
            // With a null task the accessor stays unbound: IsFullyBound is false and Result
            // returns default.
            if (instance != null)
            {
                var builder = Reflect.OnInstanceSkipTypeCheck(instance);
                if (builder.CanBind)
                {
                    // The result is read through the public Result property, so non-generic tasks
                    // are only served if their runtime type exposes one.
                    var member = builder.ForProperty("Result", BindingFlags.Instance | BindingFlags.Public);
                    // Reading Result through this delegate follows Task.Result semantics, blocking
                    // until the task completes.
                    _getResultDelegate = member.BuildGetValueDelegate(resultFactory);
                }
            }
        }
    }
}
