/*
 * Writes an error line to standard error: sortable local time, the file in brackets, then the
 * message.
 */
using System;

namespace Ixlelin.Framework.Util
{
    public class ZZTrace
    {
        public static void Error(String file, String message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("s") + " [" + file + "] " + message);
        }
    }
}
