/*
 * Emits into a TypeBuilder one public constructor for each public constructor of a base type, each
 * forwarding every argument to the matching base constructor. Parameter names, attributes, default
 * values and custom attributes are copied across. Custom attributes are rebuilt from
 * CustomAttributeData through BuildCustomAttributes, and GetArgumentValue turns array arguments
 * back into typed arrays. Base constructors whose last parameter is a params array are skipped.
 */
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace LanlaTraNetFramework.Utilities
{
    public static class TypeBuilderHelper
    {
        /// <summary>
        /// Create constructors in the <see cref="TypeBuilder"/>, that just passes parameters down to the <see cref="ConstructorInfo"/> of the <see cref="Type"/>.
        /// This helps building derived classes from a given <see cref="Type"/>.
        /// </summary>
        /// <param name="builder">The <see cref="TypeBuilder"/>, should be derived from the <see cref="baseType"/>.</param>
        /// <param name="baseType">The <see cref="Type"/> the <see cref="TypeBuilder"/> is derived from.</param>
        public static void CreatePassThroughConstructors(this TypeBuilder builder, Type baseType)
        {
            //https://stackoverflow.com/questions/19264672/how-to-create-an-instance-of-a-derived-type-at-runtime-from-a-base-type-object

            foreach (ConstructorInfo constructor in baseType.GetConstructors())
            {
                ParameterInfo[] parameters = constructor.GetParameters();

                // A constructor counts as params only when its last parameter carries
                // ParamArrayAttribute. No forwarding constructor is defined for it.
                bool hasParamsParameter = (parameters.Length > 0 && parameters.Last().IsDefined(typeof(ParamArrayAttribute), inherit: false));
                if (hasParamsParameter)
                {
                    continue; //Do not implement
                }

                Type[] parameterTypes = parameters.Select(p => p.ParameterType).ToArray();
                // Required and optional custom modifiers are passed along so the emitted signature
                // matches the base constructor exactly.
                Type[][] parameterRequiredCustomModifiers = parameters.Select(p => p.GetRequiredCustomModifiers()).ToArray();
                Type[][] parameterOptionalCustomModifiers = parameters.Select(p => p.GetOptionalCustomModifiers()).ToArray();
                ConstructorBuilder constructorBuilder = builder.DefineConstructor(MethodAttributes.Public, constructor.CallingConvention, parameterTypes, parameterRequiredCustomModifiers, parameterOptionalCustomModifiers);

                for (int i = 0; i < parameters.Length; i++)
                {
                    ParameterInfo parameter = parameters[i];
                    // Parameter positions in DefineParameter are 1-based, because position 0
                    // refers to the return value.
                    ParameterBuilder parameterBuilder = constructorBuilder.DefineParameter(i + 1, parameter.Attributes, parameter.Name);
                    if ((parameter.Attributes & ParameterAttributes.HasDefault) != 0)
                    {
                        // Copying the stored default lets callers of the derived constructor still
                        // omit that argument.
                        parameterBuilder.SetConstant(parameter.RawDefaultValue);
                    }

                    foreach (CustomAttributeBuilder attribute in BuildCustomAttributes(parameter.GetCustomAttributesData()))
                    {
                        parameterBuilder.SetCustomAttribute(attribute);
                    }
                }

                foreach (CustomAttributeBuilder attribute in BuildCustomAttributes(constructor.GetCustomAttributesData()))
                {
                    constructorBuilder.SetCustomAttribute(attribute);
                }

                ILGenerator constructorILGenerator = constructorBuilder.GetILGenerator();
                constructorILGenerator.Emit(OpCodes.Nop);

                // Argument 0 is the instance under construction, so it must be on the stack before
                // the forwarded arguments.
                constructorILGenerator.Emit(OpCodes.Ldarg_0); //load 'this'
                // Arguments are loaded in order from index 1. For example, a two-parameter base
                // constructor emits ldarg 1 and ldarg 2 before the call.
                for (int i = 1; i <= parameters.Length; i++)
                {
                    constructorILGenerator.Emit(OpCodes.Ldarg, (short)i); //load constructor parameters
                }

                // Call, not callvirt, invokes the base constructor non-virtually on this. Ret
                // follows directly, so the derived constructor has no other body.
                constructorILGenerator.Emit(OpCodes.Call, constructor); //construct the base 'type'

                constructorILGenerator.Emit(OpCodes.Ret);
            }
        }

        /// <summary>
        /// Yields builders lazily, skipping any attribute whose NamedArguments is null.
        /// </summary>
        private static IEnumerable<CustomAttributeBuilder> BuildCustomAttributes(IEnumerable<CustomAttributeData> customAttributes)
        {
            foreach (var attribute in customAttributes)
            {
                if (attribute.NamedArguments == null)
                {
                    continue;
                }

                var constructorArgs = attribute.ConstructorArguments.Select(GetArgumentValue).ToArray();

                var namedProperties = attribute.NamedArguments.Select(a => a.MemberInfo).OfType<PropertyInfo>().ToArray();
                // Names and values use the same PropertyInfo filter over the same sequence, so the
                // two arrays line up index by index. The field arrays below follow the same
                // pattern.
                var propertyValues = attribute.NamedArguments.Where(a => a.MemberInfo is PropertyInfo).Select(a => GetArgumentValue(a.TypedValue)).ToArray();

                var namedFields = attribute.NamedArguments.Select(a => a.MemberInfo).OfType<FieldInfo>().ToArray();
                var fieldValues = attribute.NamedArguments.Where(a => a.MemberInfo is FieldInfo).Select(a => GetArgumentValue(a.TypedValue)).ToArray();

                yield return new CustomAttributeBuilder(attribute.Constructor, constructorArgs,
                    namedProperties, propertyValues, namedFields, fieldValues);
            }
        }

        private static object GetArgumentValue(CustomAttributeTypedArgument argument)
        {
            // Array arguments arrive as a list of typed arguments, but CustomAttributeBuilder
            // needs a real array of the element type. For example, int[] {1, 2} arrives as two
            // typed entries and becomes an int[2]. Each element is converted recursively, so
            // nested arrays are handled.
            if (argument.Value is IList<CustomAttributeTypedArgument> elements)
            {
                Array array = Array.CreateInstance(argument.ArgumentType.GetElementType(), elements.Count);
                for (int i = 0; i < elements.Count; i++)
                {
                    array.SetValue(GetArgumentValue(elements[i]), i);
                }
                return array;
            }
            // Non-array arguments are passed through as they are.
            return argument.Value;
        }
    }
}
