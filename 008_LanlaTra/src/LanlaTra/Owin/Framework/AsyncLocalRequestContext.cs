/*
 * Keeps per-request state in three static logical-call-context slots, so every instance reads and
 * writes the same values for the current flow. Each property wraps its value in a small holder
 * class, and its getter returns null or false when no holder is stored. Request data can only come
 * in through SetCurrent, because the Current setter is private.
 */
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.DeadZones;

namespace LanlaTra.Owin.Framework
{
	public class AsyncLocalRequestContext : IRequestContext
	{
		public RequestData Current
		{
			get
			{
				RequestContextHolder requestContextHolder;
				var holder = CurrentRequestContext.Value;
				if (holder != null)
				{
					requestContextHolder = holder;
				}
				else
				{
					return null;
				}
				return requestContextHolder.RequestData;
			}
			// Any existing holder first has its RequestData cleared in place. A null value stops
			// there and leaves the emptied holder in the slot, so the getter returns null. A
			// non-null value is stored in a fresh holder.
			private set
			{
				// Set/null the value instead of create an empty wrapper
				var valueHolder = CurrentRequestContext.Value;
				if (valueHolder != null)
				{
					valueHolder.RequestData = null;
				}

				if (value != null)
				{
					CurrentRequestContext.Value = new RequestContextHolder() { RequestData = value };
				}
			}
		}

		public bool ShouldRequestBeAnalyzed
		{
			get
			{
				CurrentShouldRequestBeAnalyzedHolder currentShouldRequestBeAnalyzedHolder;
				var holder = CurrentShouldRequestBeAnalyzed.Value;
				if (holder != null)
				{
					currentShouldRequestBeAnalyzedHolder = holder;
				}
				else
				{
					return false;
				}
				return currentShouldRequestBeAnalyzedHolder.ShouldRequestBeAnalyzed;
			}
			// Unlike the other two setters, this one always stores a new holder, even for false.
			// The getter returns false both in that case and when the slot is empty.
			set
			{
				CurrentShouldRequestBeAnalyzed.Value = new CurrentShouldRequestBeAnalyzedHolder() { ShouldRequestBeAnalyzed = value };
			}
		}

		public DeadZoneState DeadZone
		{
			get
			{
				DeadZoneStateHolder deadZoneStateHolder;
				var holder = CurrentDeadZoneState.Value;
				if (holder != null)
				{
					deadZoneStateHolder = holder;
				}
				else
				{
					return null;
				}
				return deadZoneStateHolder.DeadZoneState;
			}
			// Uses the same clear-then-replace steps as the Current setter, so a null value leaves
			// an emptied holder and the getter returns null.
			set
			{
				// Set/null the value instead of create an empty wrapper
				var valueHolder = CurrentDeadZoneState.Value;
				if (valueHolder != null)
				{
					valueHolder.DeadZoneState = null;
				}

				if (value != null)
				{
					CurrentDeadZoneState.Value = new DeadZoneStateHolder() { DeadZoneState = value };
				}
			}
		}


		/// <summary>
		/// These are static, so all instances share each slot. Each AsyncLocal picks its own random
		/// key, so the three slots never collide.
		/// </summary>
		private static readonly AsyncLocal<RequestContextHolder> CurrentRequestContext = new AsyncLocal<RequestContextHolder>();
		private static readonly AsyncLocal<CurrentShouldRequestBeAnalyzedHolder> CurrentShouldRequestBeAnalyzed = new AsyncLocal<CurrentShouldRequestBeAnalyzedHolder>();
		private static readonly AsyncLocal<DeadZoneStateHolder> CurrentDeadZoneState = new AsyncLocal<DeadZoneStateHolder>();
		private class RequestContextHolder
		{
			public RequestData RequestData { get; set; }
		}

		private class CurrentShouldRequestBeAnalyzedHolder
		{
			public bool ShouldRequestBeAnalyzed { get; set; }
		}

		private class DeadZoneStateHolder
		{
			public DeadZoneState DeadZoneState { get; set; }
		}

		public void SetCurrent(RequestData request)
		{
			Current = request;
		}
	}
}
