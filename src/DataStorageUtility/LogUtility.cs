using System;
using System.Diagnostics;

namespace DataStorageUtility.Logging
{
    /// <summary>
    /// Writes timestamped lines to System.Diagnostics.Trace; the host adds the listeners it wants.
    /// </summary>
    public static class LogUtility
    {
        public static void logComment(string comment)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + comment);
        }

        public static void logException(Exception exception)
        {
            logComment("EXCEPTION: " + exception);
        }
    }
}
