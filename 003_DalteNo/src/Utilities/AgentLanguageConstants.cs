/*
 * String constants naming the agent language for .NET Framework and .NET Core.
 */
namespace DalteNo.Utilities
{
	public static class AgentLanguageConstants
	{
		public const string AppLanguageNetFramework = ".NET";
		public const string AppLanguageNetCore = "dotnet-core";
	}
}
