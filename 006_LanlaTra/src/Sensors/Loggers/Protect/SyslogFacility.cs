/*
 * Syslog facility codes; with no explicit values the members number 0 (Kernel) through 23 (Local7)
 * in declaration order, so inserting or reordering entries shifts every later code.
 */
namespace LanlaTra.Sensors.Loggers.Protect
{
    // See https://en.wikipedia.org/wiki/Syslog#Facility_internals
    public enum SyslogFacility
    {
        Kernel,
        User,
        Mail,
        Daemons,
        Authorization,
        Syslog,
        Printer,
        News,
        Uucp,
        Clock,
        Authorization2,
        Ftp,
        Ntp,
        Audit,
        Alert,
        Clock2,
        Local0,
        Local1,
        Local2,
        Local3,
        Local4,
        Local5,
        Local6,
        Local7
    }
}
