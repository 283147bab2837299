/*
 * Builds at run time a subclass of FunctionInvokerWrapper that also implements an invoker
 * interface found by name, and returns an instance wrapping an inner invoker, a method and
 * start/end callbacks. Create first resolves two interface types through the type provider, and it
 * logs and returns null if they cannot be obtained. It then uses Sigil to emit a constructor and
 * four virtual methods whose bodies forward to the base constructor and the base *Impl methods.
 * Finally it bakes the type and instantiates it with the same four arguments. Each call defines a
 * fresh dynamic assembly, so the fixed type name never clashes with an earlier call's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Utilities.Reflection;
using NLog;
using Sigil;
using Sigil.NonGeneric;
using ILogger = NLog.ILogger;

namespace JalveMex.Framework.AzureFunctions
{
    public class FunctionInvokerFactory : IFunctionInvokerFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("FunctionInvokerFactory");

        private const string DynamicAssemblyName              = "LanlaTra.Generated";
        /// <summary>
        /// This full type name is reused on every call, which works only because each call gets its
        /// own module from GetModuleBuilder.
        /// </summary>
        private const string DynamicFunctionInvokerName       = "LanlaTra.Generated.<>.GeneratedFunctionInvokerWrapper";
        private const string TelrarioFunctionInvokerInterfaceName = "Telrario.ITelrarioFunctionInvokerEx";
        private const string FunctionInstanceExInterfaceName      = "Microsoft.Azure.WebJobs.Host.Executors.IFunctionInstanceEx";

        private readonly ITypeProvider _typeProvider;

        public FunctionInvokerFactory(ITypeProvider typeProvider)
        {
            _typeProvider = typeProvider;
        }

        public object Create(object innerInvoker, MethodInfo method, AzureFunctionsRequestStart startCallback, AzureFunctionsRequestEnd endCallback)
        {
            var typeBuilder = GetModuleBuilder().DefineType(DynamicFunctionInvokerName, TypeAttributes.Public);

            var typeNames = new[] { TelrarioFunctionInvokerInterfaceName, FunctionInstanceExInterfaceName };
            if (!_typeProvider.TryGetTypesByName(typeNames, out var types))
            {
                // When some types were returned, only the names with no matching ToString result
                // are reported; otherwise every requested name is reported.
                var missingTypeNames = types == null || types.Length == 0 ? typeNames : typeNames.Except(types.Select(i => i.ToString()));
                Logger.Error("Did not find types '" + string.Join(",", missingTypeNames) + "' in current app domain.");
                return null;
            }

            if (types == null || types.Length == 0)
            {
                Logger.Error("Type provider did not return types '" + string.Join(",", typeNames) + "'.");
                return null;
            }

            // Exactly two types are needed, one for each requested name.
            if (types.Length != 2)
            {
                Logger.Error($"Type provider did not return the correct number of types. Expected 2, but got {types.Length} ({string.Join(",", types.Select(i => i.ToString()))}.");
                return null;
            }

            // The indexing assumes the provider returns the types in the same order as typeNames.
            ITypeWrap telrarioFunctionInvokerInterface = types[0];
            ITypeWrap functionInstanceExInterface      = types[1];


            Type           invokerType = null;
            ConstructorInfo invokerCtor = null;
            Type[]          invokerCtorParameterTypes = null;
            // Only the invoker interface is implemented; the function-instance interface serves
            // only as the parameter type of CreateInstance.
            typeBuilder.AddInterfaceImplementation(telrarioFunctionInvokerInterface.Instance);

            // Add properties and methods from the wrapper type.
            invokerType = typeof(FunctionInvokerWrapper);
            var invokerCreateInstanceMethod = invokerType.GetMethod("CreateInstanceImpl", BindingFlags.Instance | BindingFlags.Public, null, Array.Empty<Type>(), Array.Empty<ParameterModifier>());
            var invokerNameProperty         = invokerType.GetMethod("get_ParameterNamesImpl");
            var invokerInvokeMethod         = invokerType.GetMethod("InvokeAsyncImpl");
            // These are the runtime types of the arguments, such as the concrete MethodInfo
            // subclass. The base constructor is looked up with them and the emitted constructor is
            // declared with them.
            invokerCtorParameterTypes = new[] { innerInvoker.GetType(), method.GetType(), startCallback.GetType(), endCallback.GetType() };
            // NonPublic is required because the base constructor being targeted is not public.
            invokerCtor = invokerType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, invokerCtorParameterTypes, null);

            var createInstanceImplParameterTypes = new[] { functionInstanceExInterface.Instance };
            // This is the CreateInstanceImpl overload that takes the function-instance interface,
            // separate from the parameterless overload found above.
            var createInstanceMethod             = invokerType.GetMethod("CreateInstanceImpl", BindingFlags.Instance | BindingFlags.Public, null, createInstanceImplParameterTypes, Array.Empty<ParameterModifier>());

            // Override base type
            typeBuilder.SetParent(invokerType);

            // Override ctor
            var ctor = Emit.BuildConstructor(invokerCtorParameterTypes, typeBuilder, MethodAttributes.Public, CallingConventions.HasThis, false, true, false);
            // Argument 0 is the new instance, and arguments 1 to 4 are passed in order to the base
            // constructor.
            ctor.LoadArgument(0);
            ctor.LoadArgument(1);
            ctor.LoadArgument(2);
            ctor.LoadArgument(3);
            ctor.LoadArgument(4);
            ctor.Call(invokerCtor);
            ctor.Return();
            ctor.CreateConstructor(OptimizationOptions.All);

            // Override CreateInstance(object)
            var createInstance = Emit.BuildMethod(typeof(object), createInstanceImplParameterTypes, typeBuilder, "CreateInstance",
                                                  MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual, CallingConventions.HasThis, false, true, false);
            // Combining FamANDAssem with Family gives the same bits as FamORAssem, so each
            // forwarding method is protected internal and virtual.
            createInstance.LoadArgument(0);
            createInstance.LoadArgument(1);
            // Passes this and the function instance to the matching CreateInstanceImpl overload on
            // the base.
            createInstance.Call(createInstanceMethod);
            createInstance.Return();
            createInstance.CreateMethod(OptimizationOptions.All);

            // Override CreateInstance()
            var createInstanceNoArgs = Emit.BuildMethod(typeof(object), Array.Empty<Type>(), typeBuilder, "CreateInstance",
                                                        MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual, CallingConventions.HasThis, false, true, false);
            createInstanceNoArgs.LoadArgument(0);
            // The parameterless override passes only this to the parameterless CreateInstanceImpl.
            createInstanceNoArgs.Call(invokerCreateInstanceMethod);
            createInstanceNoArgs.Return();
            createInstanceNoArgs.CreateMethod(OptimizationOptions.All);

            // Override get_ParameterNames()
            var nameProperty = Emit.BuildMethod(typeof(IReadOnlyList<string>), Array.Empty<Type>(), typeBuilder, "get_ParameterNames",
                                                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual, CallingConventions.HasThis, false, true, false);
            nameProperty.LoadArgument(0);
            // The getter forwards to the base ParameterNamesImpl getter and returns its list
            // unchanged.
            nameProperty.Call(invokerNameProperty);
            nameProperty.Return();
            nameProperty.CreateMethod(OptimizationOptions.All);

            // Override InvokeAsync(object, object[])
            var invoke = Emit.BuildMethod(typeof(Task<object>), new[] {typeof(object), typeof(object[])}, typeBuilder, "InvokeAsync",
                                          MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual, CallingConventions.HasThis, false, true, false);
            invoke.LoadArgument(0);
            invoke.LoadArgument(1);
            invoke.LoadArgument(2);
            // Passes this, the instance object and the argument array to InvokeAsyncImpl and
            // returns its task unchanged.
            invoke.Call(invokerInvokeMethod);
            invoke.Return();
            invoke.CreateMethod(OptimizationOptions.All);

            // CreateTypeInfo bakes the type, and no members can be added to it after this point.
            TypeInfo dynamicType = typeBuilder.CreateTypeInfo();
            if (dynamicType == null)
            {
                Logger.Debug("Create encountered a null type from typeBuilder.CreateTypeInfo");
                return null;
            }

            // The arguments match the emitted constructor's parameter types because those types
            // were taken from these same objects.
            return Activator.CreateInstance(dynamicType.AsType(), innerInvoker, method, startCallback, endCallback);
        }

        private static ModuleBuilder GetModuleBuilder()
        {
            // A new run-only assembly and module are defined on every call, and they are never
            // saved.
            return AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(DynamicAssemblyName), AssemblyBuilderAccess.Run).DefineDynamicModule(DynamicAssemblyName);
        }
    }
}
