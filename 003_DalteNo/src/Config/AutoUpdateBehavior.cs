/*
 * Names three auto-update behaviors: Daily, Startup and Disabled.
 */
namespace DalteNo.Config
{

    public enum AutoUpdateBehavior
    {
        Daily,
        Startup,
        Disabled
    }
 }
