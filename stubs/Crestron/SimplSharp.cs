// Stand-in for the host vendor's console (Crestron.SimplSharp): the controller's console is this
// process's standard output.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}
