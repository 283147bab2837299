using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Utilities
{
	/// <summary>
	/// String.Intern will preserve the null value by returning null. This class wraps that
	/// behavior for convenience and to ensure null doesn't get converted into "","",or "0"
	/// in the glorified case statement that converters do.
	/// </summary>
	public static class SafeStringIntern
	{
		[return: NotNullIfNotNull("input")]
		public static string Intern(string input)
		{
			// string.Intern throws ArgumentNullException on null, so null is passed through here
			// instead.
			if (input == null) return null;
			return string.Intern(input);
		}
	}
}
