using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    /// <summary>
    ///     Provides strongly typed access to an Azure function.
    /// </summary>
    public class FunctionDescriptorAccessor : IFunctionDescriptorAccessor, IObjectAccessor
    {
        /// <summary>
        ///     The underlying instance.
        /// </summary>
        private object _instance;

        /// <summary>
        ///     The delegate to obtain the id property.
        /// </summary>
        private readonly Func<string> _idPropertyDelegate;

        /// <summary>
        ///     The delegate to obtain the full name property.
        /// </summary>
        private readonly Func<string> _fullNamePropertyDelegate;

        /// <summary>
        ///     The delegate to obtain the short name property.
        /// </summary>
        private readonly Func<string> _shortNamePropertyDelegate;

        /// <summary>
        ///     The delegate to obtain the trigger parameter property.
        /// </summary>
        private readonly Func<IParameterDescriptorAccessor> _triggerParameterPropertyDelegate;

        /// <summary>
        ///     The delegate to obtain the parameters property.
        /// </summary>
        private readonly Func<IEnumerable<IParameterDescriptorAccessor>> _parametersPropertyDelegate;

        /// <summary>
        ///     Gets a value indicating whether this instance is fully bound.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is fully bound; otherwise, <c>false</c>.
        /// </value>
        public bool IsFullyBound
        {
            get
            {
                // The trigger parameter delegate is left out, so an instance counts as fully bound
                // even if that property is absent.
                return Instance != null
                       && _idPropertyDelegate != null
                       && _fullNamePropertyDelegate != null
                       && _shortNamePropertyDelegate != null
                       && _parametersPropertyDelegate != null;
            }
        }

        /// <summary>
        ///     Gets the underlying function instance.
        /// </summary>
        public object Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }

        /// <summary>
        ///     Gets the identifier.
        /// </summary>
        public string Id => _idPropertyDelegate?.Invoke();

        /// <summary>
        ///     Gets the full name.
        /// </summary>
        public string FullName => _fullNamePropertyDelegate?.Invoke();

        /// <summary>
        ///     Gets the short name.
        /// </summary>
        public string ShortName => _shortNamePropertyDelegate?.Invoke();

        /// <summary>
        ///     Gets the trigger parameter descriptor.
        /// </summary>
        public IParameterDescriptorAccessor TriggerParameterDescriptor => _triggerParameterPropertyDelegate?.Invoke();

        /// <summary>
        ///     Gets the parameters.
        /// </summary>
        public IEnumerable<IParameterDescriptorAccessor> Parameters => _parametersPropertyDelegate?.Invoke();

        /// <summary>
        ///     Initializes a new instance of the <see cref="FunctionDescriptorAccessor" /> class.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public FunctionDescriptorAccessor(object instance)
        {
            Instance = instance;
            if (instance != null)
            {
                // Binds only when the instance is of the named WebJobs type; otherwise every
                // delegate stays null and every accessor returns null.
                var builder = Reflect.OnInstance(instance, "Microsoft.Azure.WebJobs.Host.Protocols.FunctionDescriptor");
                if (builder.CanBind)
                {
                    // Each property binds separately, so one missing property leaves only its own
                    // delegate null.
                    _idPropertyDelegate = builder
                        .ForProperty("Id", BindingFlags.Instance | BindingFlags.Public)
                        .BuildGetValueDelegate<string>();

                    _fullNamePropertyDelegate = builder
                        .ForProperty("FullName", BindingFlags.Instance | BindingFlags.Public)
                        .BuildGetValueDelegate<string>();

                    _shortNamePropertyDelegate = builder
                        .ForProperty("ShortName", BindingFlags.Instance | BindingFlags.Public)
                        .BuildGetValueDelegate<string>();

                    // The raw trigger descriptor is wrapped without checking its type; the
                    // accessor does its own binding.
                    _triggerParameterPropertyDelegate = builder
                        .ForProperty("TriggerParameterDescriptor", BindingFlags.Instance | BindingFlags.Public)
                        .BuildGetValueDelegate(o => new TriggerParameterDescriptorAccessor(o));

                    _parametersPropertyDelegate = builder
                        .ForProperty("Parameters", BindingFlags.Instance | BindingFlags.Public)
                        .BuildGetValueDelegate<IEnumerable<IParameterDescriptorAccessor>>(o =>
                        {
                            IEnumerable<IParameterDescriptorAccessor> result = null;
                            // Unfortunately, the generation logic breaks if we treat the object as the
                            // strongly typed version here because they changed it at some point from Collection<T> to
                            // List<T>. So we just check to see if it's of the right type by using the type name. :(
                            var fullName = o.GetType().FullName;
                            // The prefix matches the runtime full name of
                            // List<ParameterDescriptor>, whose generic argument is written with
                            // its assembly-qualified name in double brackets.
                            if (fullName?.StartsWith("System.Collections.Generic.List`1[[Microsoft.Azure.WebJobs.Host.Protocols.ParameterDescriptor") == true
                                && o is System.Collections.Generic.IEnumerable<object> enumerable)
                            {
                                // ToList materialises the wrappers now, so each read of Parameters
                                // builds fresh accessors over the current items.
                                result = enumerable.Select(i => new ParameterDescriptorAccessor(i)).ToList();
                            }

                            // Any other collection type yields null rather than an empty sequence.
                            return result;
                        });
                }
            }
        }
    }
}
