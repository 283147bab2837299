using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    ///     Provides strongly typed access to TPL tasks.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <seealso cref="LanlaTra.Utilities.Reflection.IObjectAccessor" />
    public class TaskAccessor<T> : IObjectAccessor
        where T : IObjectAccessor
    {
        /// <summary>
        ///     The underlying delegate to obtain the task result.
        /// </summary>
        private readonly Func<T> _getResultDelegate;

        /// <summary>
        ///     Gets a value indicating whether this instance is fully bound.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is fully bound; otherwise, <c>false</c>.
        /// </value>
        public bool IsFullyBound => Instance != null && _getResultDelegate != null;

        /// <summary>
        ///     Gets the result of the task.
        /// </summary>
        public T Result => _getResultDelegate != null ? _getResultDelegate() : default;

        /// <summary>
        ///     Gets or sets the instance.
        /// </summary>
        /// <value>
        ///     The instance.
        /// </value>
        public object Instance { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TaskAccessor{T}" /> class.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public TaskAccessor(object instance, Func<object, T> resultFactory)
        {
            // The instance is kept even when binding fails, so IsFullyBound can be false while
            // Instance is set.
            Instance = instance;
            if (instance != null)
            {
                // The type check is skipped because any task type may be passed; binding rests
                // only on a public instance Result property.
                var builder = Reflect.OnInstanceSkipTypeCheck(instance);
                if (builder.CanBind)
                {
                    // Reading Result through this delegate blocks until the task finishes, like
                    // reading Task.Result directly.
                    _getResultDelegate = builder
                        .ForProperty("Result", BindingFlags.Instance | BindingFlags.Public)
                        .BuildGetValueDelegate<T>(resultFactory);
                }
            }
        }
    }
}
