/*
 * Sends single lines of text to standard output through Console.WriteLine.
 */
using System;

namespace DalteNo.Wrappers
{
    public class ConsoleWrap : IConsoleWrap
    {
        public void WriteLine(string str)
        {
            Console.WriteLine(str);
        }
    }
}
