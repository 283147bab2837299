/*
 * Supplies the current local and UTC time behind an injectable interface.
 */
using System;

namespace DalteNo.Wrappers {
	public class Clock : IClock {
		public DateTimeOffset Now() {
			return DateTimeOffset.Now;
		}

		public DateTimeOffset NowUtc() {
			return DateTimeOffset.UtcNow;
		}
	}
}
