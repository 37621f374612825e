using System;

namespace Zentevik.PSP.SpeechExec
{
    /// <summary>
    /// Writes one line per call on standard error, so whoever starts the helper sees what it does.
    /// </summary>
    public static class Trace
    {
        public static void LogEnter(string className, string methodName)
        {
            Console.Error.WriteLine("{0}.{1}()", className, methodName);
        }

        public static void LogEnter(string className, string methodName, string format, params object[] args)
        {
            Console.Error.WriteLine("{0}.{1}({2})", className, methodName, String.Format(format, args));
        }

        public static void LogWarning(string message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }
    }
}
