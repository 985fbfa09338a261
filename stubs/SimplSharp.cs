// Stand-in for Crestron.SimplSharp (the controller's console and error log), written from the
// driver's calls: each line goes to this process's console.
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

    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void Warn(string message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void Exception(string message, Exception ex)
        {
            Console.WriteLine("Exception: " + message + " " + ex);
        }
    }
}
