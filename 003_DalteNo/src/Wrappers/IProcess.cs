/*
 * Lists running processes as ProcessInfo; the annotations say that neither the array nor its items
 * are null.
 */
using JetBrains.Annotations;

namespace DalteNo.Wrappers
{
	public interface IProcess
	{
		[NotNull, ItemNotNull]
		ProcessInfo[] GetProcesses();
	}
}
