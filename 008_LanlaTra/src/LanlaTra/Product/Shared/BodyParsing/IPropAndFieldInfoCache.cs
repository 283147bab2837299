/*
 * Declares the body input kinds none, string and char array, and a lookup that returns property
 * and field info for a given type.
 */
using System;

namespace LanlaTra.Product.Shared.BodyParsing
{
	public enum BodyParsingInputType
	{
		None = 0,
		String,
		CharArray
	}

	public interface IPropAndFieldInfoCache
	{
		PropAndFieldInfo GetPropAndFieldInfoForType(Type type);
	}
}
