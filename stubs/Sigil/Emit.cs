// Stand-in for Sigil (not served on NuGet): its non-generic Emit with only the members that
// JalveMex.Framework.AzureFunctions.FunctionInvokerFactory calls. Each call writes its instruction
// straight into the ILGenerator of the ConstructorBuilder or MethodBuilder it was built for
// (System.Reflection.Emit); Sigil's verification and optimizations are not done.
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Sigil.NonGeneric
{
    public class Emit
    {
        private readonly ConstructorBuilder _constructor;
        private readonly MethodBuilder _method;
        private readonly ILGenerator _il;

        private Emit(ConstructorBuilder constructor, MethodBuilder method, ILGenerator il)
        {
            _constructor = constructor;
            _method = method;
            _il = il;
        }

        /// <summary>A constructor of the type; the verification flags are taken and not used.</summary>
        public static Emit BuildConstructor(Type[] parameterTypes, TypeBuilder type, MethodAttributes attributes,
            CallingConventions callingConvention = CallingConventions.HasThis, bool allowUnverifiableCode = false,
            bool doVerify = true, bool strictBranchVerification = false)
        {
            var constructor = type.DefineConstructor(attributes, callingConvention, parameterTypes);
            return new Emit(constructor, null, constructor.GetILGenerator());
        }

        /// <summary>A method of the type; the verification flags are taken and not used.</summary>
        public static Emit BuildMethod(Type returnType, Type[] parameterTypes, TypeBuilder type, string name,
            MethodAttributes attributes, CallingConventions callingConvention = CallingConventions.HasThis,
            bool allowUnverifiableCode = false, bool doVerify = true, bool strictBranchVerification = false)
        {
            var method = type.DefineMethod(name, attributes, callingConvention, returnType, parameterTypes);
            return new Emit(null, method, method.GetILGenerator());
        }

        /// <summary>ldarg: argument 0 is this in an instance method.</summary>
        public Emit LoadArgument(ushort index)
        {
            switch (index)
            {
                case 0: _il.Emit(OpCodes.Ldarg_0); break;
                case 1: _il.Emit(OpCodes.Ldarg_1); break;
                case 2: _il.Emit(OpCodes.Ldarg_2); break;
                case 3: _il.Emit(OpCodes.Ldarg_3); break;
                default:
                    if (index <= byte.MaxValue) _il.Emit(OpCodes.Ldarg_S, (byte)index);
                    else _il.Emit(OpCodes.Ldarg, (short)index);
                    break;
            }
            return this;
        }

        /// <summary>call of a constructor (a base constructor from a constructor).</summary>
        public Emit Call(ConstructorInfo constructor)
        {
            _il.Emit(OpCodes.Call, constructor ?? throw new ArgumentNullException(nameof(constructor)));
            return this;
        }

        /// <summary>call of a method, without virtual dispatch.</summary>
        public Emit Call(MethodInfo method, Type[] arglist = null)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            if (arglist == null) _il.Emit(OpCodes.Call, method);
            else _il.EmitCall(OpCodes.Call, method, arglist);
            return this;
        }

        public Emit Return()
        {
            _il.Emit(OpCodes.Ret);
            return this;
        }

        /// <summary>The built constructor; the type it belongs to is created by its TypeBuilder.</summary>
        public ConstructorBuilder CreateConstructor(OptimizationOptions optimizationOptions = OptimizationOptions.All) =>
            _constructor ?? throw new InvalidOperationException("This Emit builds a method, not a constructor.");

        /// <summary>The built method; the type it belongs to is created by its TypeBuilder.</summary>
        public MethodBuilder CreateMethod(OptimizationOptions optimizationOptions = OptimizationOptions.All) =>
            _method ?? throw new InvalidOperationException("This Emit builds a constructor, not a method.");
    }
}
