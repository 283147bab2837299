/*
 * Holds one global Singleton object that any code can read or replace.
 */
namespace DalteNo.Autofac
{
    public static class Reuse
    {
        public static object Singleton { get; set; }
    }
}
