/*
 * Declares an attribute that can be applied once per module and is not inherited; its constructor
 * records an integer version.
 */
using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed partial class RefSafetyRulesAttribute : global::System.Attribute
	{
		public RefSafetyRulesAttribute(int version)
		{
			// Stores the given number as it is, with no range check.
			this.Version = version;
		}
	}
}
