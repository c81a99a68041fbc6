using System;

namespace BLSoft {
    public enum ErrorLogType {
        FileWrite
    }

    /// <summary>
    /// One time-stamped line per message on standard output.
    /// </summary>
    public static class ErrorLog {
        public static void Log(string message) {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message);
        }
        public static void Log(ErrorLogType type, string message) {
            Log(type + ": " + message);
        }
    }
}
