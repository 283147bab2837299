/*
 * Exposes the local current time, as a DateTime, through the IDateTime interface.
 */
using System;

namespace DalteNo.Wrappers {
	public class DateTimeWrap : IDateTime {
		public DateTime Now => DateTime.Now;
	}
}
