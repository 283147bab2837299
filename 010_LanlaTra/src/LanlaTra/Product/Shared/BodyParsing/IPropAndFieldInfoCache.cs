/*
 * Returns the property-and-field info held for a given type.
 */
using System;

namespace LanlaTra.Product.Shared.BodyParsing
{
    public interface IPropAndFieldInfoCache
    {
        PropAndFieldInfo GetPropAndFieldInfoForType(Type type);
    }
}
