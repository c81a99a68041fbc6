/*
 * Loads ten connection and folder settings from the application's appSettings into public static
 * fields the first time the class is used. A missing key leaves its field null. The fields are not
 * readonly, so the tests can swap FtpPassword or MySQLPassword for one pass and then put the old
 * value back.
 */
using System.Configuration;

namespace StatsForSYDARIA {
    /// <summary>
    /// Settings from the appSettings of App.config. Datafeed reads them again on every pass.
    /// </summary>
    static class Globals {
        public static string dataDir = ConfigurationManager.AppSettings["dataDir"];
        public static string FtpUrl = ConfigurationManager.AppSettings["FtpUrl"];
        public static string FtpUserid = ConfigurationManager.AppSettings["FtpUserid"];
        public static string FtpPassword = ConfigurationManager.AppSettings["FtpPassword"];
        public static string FtpDir = ConfigurationManager.AppSettings["FtpDir"];
        public static string MySQLServer = ConfigurationManager.AppSettings["MySQLServer"];
        public static string MySQLUserid = ConfigurationManager.AppSettings["MySQLUserid"];
        public static string MySQLPassword = ConfigurationManager.AppSettings["MySQLPassword"];
        public static string MySQLdb = ConfigurationManager.AppSettings["MySQLdb"];
        public static string MySQLPort = ConfigurationManager.AppSettings["MySQLPort"];
    }
}
