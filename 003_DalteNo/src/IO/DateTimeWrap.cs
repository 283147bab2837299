/*
 * Exposes the local current time, DateTime.Now, through the IDateTime interface.
 */
using System;

namespace DalteNo.IO
{
    public class DateTimeWrap : IDateTime
    {
        public DateTime Now => DateTime.Now;
    }
}
