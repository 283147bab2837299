/*
 * Holds the read-only description of an Azure Functions entry point: its type and method names,
 * its trigger type, and whether it runs in-process or isolated.
 */
namespace JalveMex.Framework.AzureFunctions
{
	public class EntryPointMetadata
	{
		public string TypeFullName { get; }
		public string MethodName { get; }
		public AzureFunctionsTriggerType TriggerType { get; }
		public bool IsInProcess { get; }
		/// <summary>
		/// Computed rather than stored, so it is always the opposite of IsInProcess.
		/// </summary>
		public bool IsIsolatedProcess => !IsInProcess;

		public EntryPointMetadata(string typeFullName, string methodName, AzureFunctionsTriggerType triggerType,
			bool isInProcess)
		{
			TypeFullName = typeFullName;
			MethodName = methodName;
			TriggerType = triggerType;
			IsInProcess = isInProcess;
		}
	}
}
