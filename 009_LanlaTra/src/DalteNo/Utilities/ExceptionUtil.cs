using System;
using System.Text;

namespace DalteNo.Utilities
{
	public static class ExceptionUtil
	{
		/// <summary>
		/// Appends/adds the Inner Exception message to the existing StringBuilder, if there is one.
		/// </summary>
		/// <param name="sb"></param>
		/// <param name="e"></param>
		public static void AppendInnerExceptionMessage(StringBuilder sb, Exception e)
		{
			// Text is appended only when an inner exception exists; otherwise sb is left
			// unchanged.
			if (e.InnerException != null)
			{
				// This appends e itself, formatted by ToString, and not e.InnerException.
				sb.Append("InnerError:" + e + Environment.NewLine);
			}
		}

	}
}
