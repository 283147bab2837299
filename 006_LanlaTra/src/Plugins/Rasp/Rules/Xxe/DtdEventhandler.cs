/*
 * An after-event handler that passes each intercepted DTD parse result, with its fixed async flag,
 * to the RaspManager singleton, and does nothing when no instance exists.
 */
using LanlaTra.Sensors.Rasp;

namespace LanlaTra.Plugins.Rasp.Rules.Xxe
{
	public class DtdEventHandler : IRaspAfterEventHandler
	{
		private bool _isAsync;

		public DtdEventHandler(bool isAsync = false)
		{
			_isAsync = isAsync;
		}

		public void HandleEvent(object thisObject, object[] parameters, object retObject)
		{
			var manager = RaspManager.Instance;
			if (manager == null)
			{
				return;
			}
			manager.OnDtdParseEnd(thisObject, parameters, retObject, _isAsync);
		}
	}
}
