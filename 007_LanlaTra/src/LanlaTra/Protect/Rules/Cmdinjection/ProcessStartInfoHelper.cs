/*
 * Reads ProcessStartInfo.ArgumentList through reflection and caches the found PropertyInfo in an
 * instance field. When the property is absent or its value is not a Collection<string>, it returns
 * null, and ProcessStartEnter then keeps using Arguments.
 */
namespace LanlaTra.Protect.Rules.Cmdinjection
{
	public class ProcessStartInfoHelper : IProcessStartInfoHelper
	{
		private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("ProcessStartInfoHelper");

		private System.Reflection.PropertyInfo _argumentListGetter;

		public System.Collections.Generic.ICollection<string> GetArgumentList(System.Diagnostics.ProcessStartInfo processStartInfo)
		{
			// If GetProperty finds nothing it returns null, so the field stays null and the lookup
			// repeats on every call.
			if (this._argumentListGetter == null)
			{
				try
				{
					this._argumentListGetter = typeof(System.Diagnostics.ProcessStartInfo).GetProperty("ArgumentList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
				}
				catch (System.Exception ex)
				{
					ProcessStartInfoHelper.Logger.Error(ex, "Failed to get ArgumentList property for ProcessStartInfo");
				}
			}
			System.Reflection.PropertyInfo argumentListGetter = this._argumentListGetter;
			object value = argumentListGetter != null ? argumentListGetter.GetValue(processStartInfo) : null;
			// The "as" cast yields null instead of throwing when the value is of another type.
			return value as System.Collections.ObjectModel.Collection<string>;
		}
	}
}
