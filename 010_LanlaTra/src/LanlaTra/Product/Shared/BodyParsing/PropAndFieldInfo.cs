/*
 * Pairs a list of property infos with a list of field infos, turning a null argument into an empty
 * list so neither getter returns null.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Shared.BodyParsing
{
    public class PropAndFieldInfo
    {
        public PropAndFieldInfo(List<TelrarioPropInfo>? properties, List<TelrarioFieldInfo>? fields)
        {
            AllProperties = properties ?? new List<TelrarioPropInfo>();
            AllFields = fields ?? new List<TelrarioFieldInfo>();
        }

        public List<TelrarioPropInfo> AllProperties { get; }
        public List<TelrarioFieldInfo> AllFields { get; }
    }
}
