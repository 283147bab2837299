/*
 * Exception carrying the failures collected across retry attempts. RetryHelper throws it with the
 * list in attempt order.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Util
{
	public class RetryAggregateException : Exception
	{

		public List<Exception> TaskExceptions { get; private set; }

		public RetryAggregateException()
		{
			TaskExceptions = new List<Exception>();
		}

		public RetryAggregateException(List<Exception> taskExceptions)
		{
			TaskExceptions = taskExceptions;
		}

	}
}
