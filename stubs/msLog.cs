// Stand-in for the maker's msCommFunc.msLog (not to be had here): writes each log line to the program's standard output, which the start command keeps in .run/app.log.
using System;

namespace msCommFunc
{
    public static class msLog
    {
        public static void Error(params string[] msg)
        {
            Write("ERROR", msg);
        }

        public static void Debug(int level, params string[] msg)
        {
            Write("DEBUG" + level, msg);
        }

        static void Write(string kind, string[] msg)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, kind, string.Join(" ", msg));
        }
    }
}
