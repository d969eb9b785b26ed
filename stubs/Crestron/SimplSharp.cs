/*
 * Stand-in for the control system's console (Crestron.SimplSharp), which no registry serves.
 * Console lines go to standard output.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message) => Console.WriteLine(message);
    }
}
