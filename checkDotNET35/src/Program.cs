/*
 * Prints the fixed text "35,true" without a newline, then exits with code 1.
 */
using System;

namespace checkDotNET35
{
    class Program
    {
        static int Main()
        {
            Console.Write("35,true");
            return 1;
        }
    }
}
