/*
 * After-event handler whose HandleEvent ignores its arguments and does nothing.
 */
using System;

namespace LanlaTra.Protect.MethodEventHandlers
{
	public class DoNothingLeave : IProtectAfterEventHandler
	{
		public void HandleEvent(object thisObject, Object[] parameters, Object retObject) { }
	}
}
