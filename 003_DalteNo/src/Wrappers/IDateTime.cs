/*
 * Replaceable source of the current local DateTime, read through a property.
 */
using System;

namespace DalteNo.Wrappers
{
	public interface IDateTime
	{
		DateTime Now { get; }
	}
}
