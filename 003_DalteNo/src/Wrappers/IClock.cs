/*
 * Replaceable source of the current time as DateTimeOffset, in both local and UTC forms.
 */
using System;

namespace DalteNo.Wrappers
{
	public interface IClock
	{
		DateTimeOffset Now();
		DateTimeOffset NowUtc();
	}
}
