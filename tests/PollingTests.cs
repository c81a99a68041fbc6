/*
 * Checks that a later pass rereads only files whose server time has changed. Also checks that a
 * wrong FTP or database password leaves the league table empty.
 */
using Xunit;

namespace StatsForSYDARIA.Tests {
    public class PollingTests : FeedTest {
        [Fact]
        public void LaterPassReadsOnlyChangedFiles() {
            Teams();
            Write(PlayerStats, "<stats>" + Player(21, 1, "Alex Carter", goals: 5) + "</stats>");
            Datafeed feed = new Datafeed();
            feed.ReadFeed(true);
            Assert.Equal("5", Tag("Leafs Player Cards", "g"));

            Execute("DELETE FROM story");
            feed.ReadFeed(false);
            // The file's time has not changed, so the deleted card is not rebuilt.
            Assert.Equal("", Tag("Leafs Player Cards", "g"));

            // The rewrite carries a later time, so it is read again and both the card and the team
            // leader story take the new goal count.
            Write(PlayerStats, "<stats>" + Player(21, 1, "Alex Carter", goals: 6) + "</stats>");
            feed.ReadFeed(false);
            Assert.Equal("6", Tag("Leafs Player Cards", "g"));
            Assert.Equal("6", Tag("TOR Goals Leaders", "stat"));
        }

        [Fact]
        public void WrongFtpOrDatabasePasswordWritesNothing() {
            Teams();
            string ftpPassword = Globals.FtpPassword;
            Globals.FtpPassword = "wrong";
            try {
                new Datafeed().ReadFeed(true);
            } finally {
                // The password is restored in finally so that later tests and queries use the
                // right one even if the pass throws.
                Globals.FtpPassword = ftpPassword;
            }
            Assert.Empty(Rows("SELECT ID FROM league"));

            string dbPassword = Globals.MySQLPassword;
            Globals.MySQLPassword = "wrong";
            try {
                new Datafeed().ReadFeed(true);
            } finally {
                Globals.MySQLPassword = dbPassword;
            }
            Assert.Empty(Rows("SELECT ID FROM league"));
        }
    }
}
