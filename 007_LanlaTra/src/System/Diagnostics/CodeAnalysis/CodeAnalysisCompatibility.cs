using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace System.Diagnostics.CodeAnalysis
{

	// specifies that an output may be null even if the type disallows it
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
	internal sealed class MaybeNullAttribute4 : Attribute
	{
		/// <summary>
		/// Carries no data; applying it is the whole meaning.
		/// </summary>
		public MaybeNullAttribute4() { }
	}

	// used to specify the return value state
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	internal sealed class MaybeNullWhenAttribute4 : Attribute
	{
		/// <summary>
		/// ReturnValue is the method result for which the annotated parameter may be null.
		/// </summary>
		public MaybeNullWhenAttribute4(bool returnValue) => ReturnValue = returnValue;

		public bool ReturnValue { get; }
	}

	// specifies that the method will not return if the parameter has the given value
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	internal sealed class DoesNotReturnIfAttribute4 : Attribute
	{
		/// <summary>
		/// ParameterValue is the argument value that stops the method from returning; the other
		/// value lets it return normally.
		/// </summary>
		public DoesNotReturnIfAttribute4(bool parameterValue) => ParameterValue = parameterValue;

		public bool ParameterValue { get; }
	}

	// specifies that an output is never null
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
	internal sealed class NotNullAttribute4 : Attribute { }

	// specifies that the method never returns
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class DoesNotReturnAttribute4 : Attribute { }

	// specifies that null is allowed as an input
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
	internal sealed class AllowNullAttribute4 : Attribute { }

	// specifies that null is disallowed as an input
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
	internal sealed class DisallowNullAttribute4 : Attribute { }

	// used as a convenience for multiple members
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
	[ExcludeFromCodeCoverage] // Workaround until https://github.com/dotnet/runtime/issues/81528 is fixed.
	[DebuggerNonUserCode] // Guidance for Debugger to never break (when "Just My Code" is enabled), even when an exception is thrown within.
	internal sealed class MemberNotNullAttribute3 : Attribute
	{
		/// <summary>
		/// A single name is wrapped in a one-element array, so Members has the same shape for
		/// either constructor.
		/// </summary>
		public MemberNotNullAttribute3(string member) => Members = new[] { member };
		/// <summary>
		/// The array is stored as passed; a call with no names gives an empty Members, and an
		/// explicit null leaves Members null.
		/// </summary>
		public MemberNotNullAttribute3(params string[] members) => Members = members;
		public string[] Members { get; }
	}

	// used as a convenience for multiple members
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
	[ExcludeFromCodeCoverage] // Workaround until https://github.com/dotnet/runtime/issues/81528 is fixed.
	[DebuggerNonUserCode] // Guidance for Debugger to never break (when "Just My Code" is enabled), even when an exception is thrown within.
	internal sealed class MemberNotNullWhenAttribute3 : Attribute
	{
		/// <summary>
		/// Same one-element wrapping as MemberNotNullAttribute3, plus the result under which the
		/// members are non-null.
		/// </summary>
		public MemberNotNullWhenAttribute3(bool returnValue, string member)
		{
			ReturnValue = returnValue;
			Members = new[] { member };
		}
		public MemberNotNullWhenAttribute3(bool returnValue, params string[] members)
		{
			ReturnValue = returnValue;
			Members = members;
		}
		public bool ReturnValue { get; }
		public string[] Members { get; }
	}

	// specifies that the output is non-null if the named parameter is non-null
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
	internal sealed class NotNullIfNotNullAttribute4 : Attribute
	{
		/// <summary>
		/// ParameterName names one input; AllowMultiple lets several inputs each keep the output
		/// non-null.
		/// </summary>
		public NotNullIfNotNullAttribute4(string parameterName) => ParameterName = parameterName;

		public string ParameterName { get; }
	}

	// specifies that an out parameter is non-null when the method returns the given value
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	internal sealed class NotNullWhenAttribute4 : Attribute
	{
		/// <summary>
		/// ReturnValue is the result for which the out parameter is non-null.
		/// </summary>
		public NotNullWhenAttribute4(bool returnValue) => ReturnValue = returnValue;

		public bool ReturnValue { get; }
	}

}
