/*
 * Turns an untyped task into a boolean, returning the default for null, non-Task<bool> or failed
 * tasks.
 */
using DalteNo;
using System.Threading.Tasks;

namespace SelmeVo.DataStructures
{
	internal class TaskHelper : ITaskHelper
	{
		public bool GetBoolResult(object task, bool defaultValue)
		{
			if (task == null)
			{
				return defaultValue;
			}
			try
			{
				Task<bool> boolTask = task as Task<bool>;

				if (boolTask == null)
				{
					return defaultValue;
				}

				// Blocks until the task completes; a faulted or cancelled task throws here and
				// falls to the default.
				return boolTask.Result;
			}
			catch
			{
				// ignore
			}

			return defaultValue;
		}
	}
}
