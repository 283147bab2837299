using System.Reflection;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    /// <summary>
    /// The legacy XML settings are active where a new XmlDocument resolves external entities on
    /// its own (an XmlResolver set by default, as before .NET Framework 4.5.2); since then, and on
    /// .NET Core, its resolver is null. Read once from the runtime's own XmlDocument.
    /// </summary>
    public class LegacyXmlSettingsValidator : ILegacyXmlSettingsValidator
    {
        private LegacyXmlSettingsState _state;

        public LegacyXmlSettingsState GetLegacyXmlSettingsState()
        {
            if (_state == LegacyXmlSettingsState.Unknown)
            {
                // The field is "resolver" on .NET Framework and "_resolver" on .NET Core.
                var field = typeof(XmlDocument).GetField("_resolver", BindingFlags.Instance | BindingFlags.NonPublic)
                            ?? typeof(XmlDocument).GetField("resolver", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    _state = field.GetValue(new XmlDocument()) != null ? LegacyXmlSettingsState.Active : LegacyXmlSettingsState.Disabled;
                }
            }

            return _state;
        }
    }
}
