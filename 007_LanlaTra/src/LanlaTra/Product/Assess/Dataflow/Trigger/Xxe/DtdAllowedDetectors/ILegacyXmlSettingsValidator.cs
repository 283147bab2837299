namespace LanlaTra.Product.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors
{
    public interface ILegacyXmlSettingsValidator
    {
        /// <summary>
        /// Returns Unknown, Active or Disabled.
        /// </summary>
        LegacyXmlSettingsState GetLegacyXmlSettingsState();
    }
}
