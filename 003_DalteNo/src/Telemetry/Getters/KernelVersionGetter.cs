/*
 * Returns the operating system description string reported by RuntimeInformation.
 */
using System.Runtime.InteropServices;

namespace DalteNo.Telemetry.Getters
{
	public class KernelVersionGetter
	{
		public string GetKernelVersion()
		{
			return RuntimeInformation.OSDescription;
		}
	}
}
