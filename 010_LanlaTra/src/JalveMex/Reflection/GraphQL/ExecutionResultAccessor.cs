using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using JalveMex.Product.Assess.RouteCoverage.GraphQL;

namespace JalveMex.Reflection.GraphQL
{
    /// <summary>
    /// An accessor utility class used to reflect on the
    /// <see cref="GraphQL.ExecutionResult"/>
    /// object in order to audit or modify its properties or behaviors.
    /// </summary>
    public class ExecutionResultAccessor : IObjectAccessor
    {
        /// <summary>
        /// The reference to the getter delegate for the Executed property.
        /// </summary>
        private readonly Func<bool?> _getExecutedDelegate;

        /// <summary>
        /// The reference to the getter delegate for the executoin result Errors property.
        /// </summary>
        private readonly Func<object> _getErrorsDelegate;

        /// <summary>
        /// The reference to teh getter delegate for the execution Query property.
        /// </summary>
        private readonly Func<string> _getQueryDelegate;

        /// <summary>
        /// The reference to the getter delegate for the execution result Document property.
        /// </summary>
        private readonly Func<DocumentAccessor> _getDocumentDelegate;

        /// <summary>
        /// Gets a value indicating whether this instance is fully bound.
        /// </summary>
        public bool IsFullyBound => _getQueryDelegate != null
            && _getDocumentDelegate != null
            && (_getExecutedDelegate != null || _getErrorsDelegate != null);

        /// <inheritdoc />
        public object Instance { get; set; }

        /// <summary>
        /// Gets the Executed property of the ExecutionResult.
        /// </summary>
        public bool? Executed => _getExecutedDelegate?.Invoke();

        /// <summary>
        /// Gets the Errors property of the ExecutionResult.
        /// </summary>
        public object Errors => _getErrorsDelegate?.Invoke();

        /// <summary>
        /// Gets the Query property of the ExecutionResult.
        /// </summary>
        public string Query => _getQueryDelegate?.Invoke();

        /// <summary>
        /// Gets the Document property of the ExecutionResult.
        /// </summary>
        public DocumentAccessor Document => _getDocumentDelegate?.Invoke();

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutionResultAccessor"/> class.
        /// </summary>
        /// <param name="instance">The instance of ExecutionResult.</param>
        public ExecutionResultAccessor(object instance)
        {
            // Instance is recorded before any early return so callers can still inspect what was
            // passed in.
            this.Instance = instance;
            // With a null instance no delegates are built, so IsFullyBound is false and every
            // property returns null.
            if (instance == null)
            {
                return;
            }

            // One reflection binding is built here and shared by all four property lookups, so
            // they all resolve against the same type.
            var reflect = Reflect.OnInstance(instance, GraphQLConstants.ExecutionResultTypeName);

            // if for any reason we are unable to get the Execution Result, exit silently
            if (!reflect.CanBind)
            {
                // If the binding cannot attach to this type, all delegates stay null, and the
                // accessor reports unbound instead of throwing.
                return;
            }

            // Executed is optional for binding. IsFullyBound accepts either Executed or Errors, so
            // a result type with only one of them still counts as bound when Query and Document
            // are present.
            _getExecutedDelegate = reflect
                .ForProperty("Executed", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<Nullable<bool>>();

            // Errors is read as a plain object so that no compile-time dependency on the GraphQL
            // error collection type is needed.
            _getErrorsDelegate = reflect
                .ForProperty("Errors", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<object>();

            _getQueryDelegate = reflect
                .ForProperty("Query", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate<string>();

            // Unlike the other getters, the Document wrapper has no null guard, so a null Document
            // still produces a DocumentAccessor around null. Callers should check its own binding
            // state rather than null.
            _getDocumentDelegate = reflect
                .ForProperty("Document", BindingFlags.Instance | BindingFlags.Public)
                .BuildGetValueDelegate(o => new DocumentAccessor(o));
        }
    }
}
