using System;
using System.Diagnostics;

namespace LibUtils
{
    /// <summary>
    /// The debug trace of the whole program. Lines go to the console while IsDebugEnabled is set,
    /// and to every listener (DebugServer) in any case.
    /// </summary>
    public static class MyDebug
    {
        public static bool IsDebugEnabled { get; set; }

        public static event Action<string> LineWritten;

        public static void WriteLine(string message)
        {
            string vLine = string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, message);
            if (IsDebugEnabled)
            {
                Console.WriteLine(vLine);
            }
            Debug.WriteLine(vLine);
            LineWritten?.Invoke(vLine);
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteLine(object value)
        {
            WriteLine(Convert.ToString(value));
        }
    }
}
