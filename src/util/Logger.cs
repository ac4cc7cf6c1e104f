/*
 * Writes messages to the console, colouring errors red, network messages dark green and Ws
 * messages dark yellow.
 */
using System;

namespace lorverel.util
{
    public static class Logger
    {
        public static void Log(object msg)
        {
            Console.WriteLine(msg);
        }

        public static void Error(object msg)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(msg);
            // Each coloured method resets the colour to Gray afterwards, not to whatever colour
            // was set before the call.
            Console.ForegroundColor = ConsoleColor.Gray;
        }
        
        public static void Net(object msg)
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        public static void Ws(string msg)
        {
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.Gray;
        }
    }
}
