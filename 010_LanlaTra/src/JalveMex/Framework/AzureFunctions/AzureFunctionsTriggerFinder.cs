using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace JalveMex.Framework.AzureFunctions
{
	public class AzureFunctionsTriggerFinder : IAzureFunctionsTriggerFinder
	{
		/// <summary>
		/// Keys are trigger attribute names without namespace or "Attribute" suffix; both hosting
		/// models share one key and differ only in namespace.
		/// </summary>
		private readonly Dictionary<string, AzureFunctionsTriggerType> _supportedTriggerTypes = new Dictionary<string, AzureFunctionsTriggerType>
		{
			{ "HttpTrigger", AzureFunctionsTriggerType.Http },
			{ "ServiceBusTrigger", AzureFunctionsTriggerType.ServiceBus }
		};
		/// <summary>
		/// Attributes are matched by full name, so neither Functions SDK assembly has to be
		/// referenced.
		/// </summary>
		private const string _inProcessEntryPointAttributeFullName = "Microsoft.Azure.WebJobs.FunctionNameAttribute";
		private const string _isolatedProcessEntryPointAttributeFullName = "Microsoft.Azure.Functions.Worker.FunctionAttribute";
		private static readonly ILogger Logger = NLogManager.CreateLogger("AzureFunctionsTriggerFinder");

		public EntryPointMetadata[] Find(object instance)
		{
			// Only public methods are scanned, including inherited and static ones; non-public
			// entry points are never found.
			var entryPoints = instance.GetType().GetMethods();
			var entryPointsMetadata = new List<EntryPointMetadata>();

			foreach (var entryPoint in entryPoints)
			{
				// Checks if some of the attributes of the method declares an Entry Point.
				foreach (var entryPointAttribute in entryPoint.GetCustomAttributes())
				{
					// Gets the entry point Metadata.
					var entryPointMetadata = entryPointAttribute.GetType().FullName switch
					{
						_inProcessEntryPointAttributeFullName => GetEntryPointMetadata(entryPoint, true), // In-process entry point.
						_isolatedProcessEntryPointAttributeFullName => GetEntryPointMetadata(entryPoint, false), // Isolated-process entry point.
						_ => null
					};

					// Null covers both an attribute that marks no entry point and an entry point
					// without a supported trigger, so this trace is written once per such
					// attribute.
					if (entryPointMetadata == null)
					{
						Logger.Trace("No trigger found for entry point '" + entryPoint.DeclaringType?.FullName + "." + entryPoint.Name + "'.");
						continue;
					}

					Logger.Trace($"Azure Functions trigger found - Entry point: '{entryPointMetadata.TypeFullName}.{entryPointMetadata.MethodName}'; Trigger type: '{entryPointMetadata.TriggerType}'; In process: '{entryPointMetadata.IsInProcess}'.");
					// A method carrying both entry-point attributes is added once for each.
					entryPointsMetadata.Add(entryPointMetadata);
				}
			}

			return entryPointsMetadata.ToArray();
		}

		/// <summary>
		/// Gets the entry point metadata from a entry point.
		/// </summary>
		/// <param name="entryPoint">The entry point.</param>
		/// <param name="isInProcess">Determines if the Azure Functions trigger was built in an in-process.</param>
		/// <returns>The entry point metadata.</returns>
		private EntryPointMetadata GetEntryPointMetadata(MethodInfo entryPoint,
			bool isInProcess)
		{
			// Gets the trigger type from the parameters of the entry point.
			if (!(GetTriggerType(entryPoint, isInProcess) is { } triggerType))
			{
				return null;
			}

			// TypeFullName is null when the method has no declaring type.
			return new EntryPointMetadata(entryPoint.DeclaringType?.FullName, entryPoint.Name, triggerType, isInProcess);
		}

		/// <summary>
		/// Gets the trigger type
		/// </summary>
		/// <param name="entryPoint">The entry point.</param>
		/// <param name="isInProcess">Determines if the Azure Functions trigger was built in an in-process.</param>
		/// <returns>The trigger type, or null if no supported trigger was found.</returns>
		private AzureFunctionsTriggerType? GetTriggerType(MethodInfo entryPoint,
			bool isInProcess)
		{
			var parameters = entryPoint.GetParameters();

			// Checks if some of the parameters of the method declares an Trigger.
			for (var i = 0; i < parameters.Length; i++)
			{
				// The first parameter attribute matching a supported trigger decides the type; any
				// later trigger is ignored.
				foreach (var parameterAttribute in parameters[i].GetCustomAttributes())
				{
					foreach (var supportedTriggerType in _supportedTriggerTypes)
					{
						var triggerAttributeFullName = parameterAttribute.GetType().FullName;
						// Example: an in-process HTTP function needs
						// Microsoft.Azure.WebJobs.HttpTriggerAttribute, an isolated one
						// Microsoft.Azure.Functions.Worker.HttpTriggerAttribute.
						if (isInProcess &&
						    triggerAttributeFullName != $"Microsoft.Azure.WebJobs.{supportedTriggerType.Key}Attribute")
						{
							continue;
						}

						if (!isInProcess &&
						    triggerAttributeFullName != $"Microsoft.Azure.Functions.Worker.{supportedTriggerType.Key}Attribute")
						{
							continue;
						}

						// Gets the type of the trigger.
						return supportedTriggerType.Value;
					}
				}
			}

			return null;
		}
	}
}
