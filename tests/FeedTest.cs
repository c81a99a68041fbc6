/*
 * Gives the feed tests a shared base. They build feed XML as strings, drop it into the local
 * folder the FTP server serves, run Datafeed.ReadFeed, and then query MySQL directly to see what
 * was stored. The constructor empties that folder and seven tables before each test. Write gives
 * every file a strictly later modification time, so the polling logic treats a rewrite as a
 * change. Execute and Rows open a new connection on each call and bind their values by position as
 * @p0, @p1 and so on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

// The tests share one database and one served folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StatsForSYDARIA.Tests {
    /// <summary>
    /// Each test starts from empty tables and an empty served folder, writes its own feed files
    /// there and reads back what the passes wrote.
    /// </summary>
    public abstract class FeedTest {
        /// <summary>
        /// These are the server file names the pass reads. Tests hand them to Write so their feed
        /// lands where Datafeed looks for it.
        /// </summary>
        protected const string PlayerStats = "NHL_PLAYER_STATS.XML";
        protected const string PlayerStatsPost = "NHL_PLAYER_STATS_POST.XML";
        protected const string Leaders = "NHL_LEADERS.XML";
        protected const string LeadersPost = "NHL_LEADERS_POST.XML";
        protected const string Standings = "NHL_TEAM_STANDINGS.XML";
        protected const string Live = "NHL_LIVE.XML";

        /// <summary>
        /// This is the local path behind the FTP account, /srv/&lt;user&gt;/&lt;dir&gt;. It assumes
        /// the server runs on this machine with that layout. Path.Combine throws if either setting
        /// is null.
        /// </summary>
        private static readonly string s_folder = Path.Combine("/srv", Globals.FtpUserid, Globals.FtpDir);
        /// <summary>
        /// The counter is never reset, so modification times keep rising across tests in the same
        /// run as well as within one test.
        /// </summary>
        private static int s_writes;

        protected FeedTest() {
            // Directory.GetFiles does not recurse, so only files directly in the served folder are
            // removed.
            foreach (string file in Directory.GetFiles(s_folder)) {
                File.Delete(file);
            }
            // Rows that point at others are deleted first: score_tag before score, story_tag
            // before story, story before story_topic, and team before league.
            Execute("DELETE FROM score_tag; DELETE FROM score; DELETE FROM story_tag; DELETE FROM story; DELETE FROM story_topic; DELETE FROM team; DELETE FROM league");
        }

        /// <summary>
        /// Every write gets a later server time, so a pass sees a rewritten file as changed.
        /// </summary>
        protected static void Write(string name, string xml) {
            string path = Path.Combine(s_folder, name);
            File.WriteAllText(path, xml);
            // The time is set after writing because WriteAllText stamps the current clock. Each
            // call adds one more minute to a fixed UTC start, so the third write of a run is three
            // minutes past it.
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(++s_writes));
        }

        protected static void Teams() {
            // Four teams with feed ids 21, 8, 6 and 13 and aliases tor, mtl, bos and nyr. The
            // other helpers and the expected values refer to teams by these ids and aliases.
            Write("NHL_TEAM_INFO.XML", "<teams><team id='21' city='Toronto' name='Maple Leafs' alias='tor'/><team id='8' city='Montreal' name='Canadiens' alias='mtl'/>"
                + "<team id='6' city='Boston' name='Bruins' alias='bos'/><team id='13' city='New York' name='Rangers' alias='nyr'/></teams>");
        }

        protected static long Execute(string sql, params object[] values) {
            using (MySqlConnection connection = Connect()) {
                MySqlCommand command = Command(connection, sql, values);
                command.ExecuteNonQuery();
                // Tests use the return value as the key of a row they have just inserted, for
                // example the league ID put on score rows.
                return command.LastInsertedId;
            }
        }

        /// <summary>
        /// Each row's columns joined with "|".
        /// </summary>
        protected static List<string> Rows(string sql, params object[] values) {
            List<string> rows = new List<string>();
            using (MySqlConnection connection = Connect())
            using (MySqlDataReader reader = Command(connection, sql, values).ExecuteReader()) {
                while (reader.Read()) {
                    // Every column is taken in order. A NULL comes back as DBNull, which joins as
                    // an empty string, like the empty location in the team test.
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                }
            }
            return rows;
        }

        /// <summary>
        /// The values of one tag over a topic's stories, in story order, joined with ",".
        /// </summary>
        protected static string Tag(string topic, string key) {
            // The key column is quoted with backticks because KEY is a reserved word in MySQL.
            // When no row matches, the result is an empty string, which several asserts use to
            // show something was not written.
            return string.Join(",", Rows("SELECT t.value FROM story s JOIN story_topic p ON p.ID = s.topicID JOIN story_tag t ON t.storyID = s.ID "
                + "WHERE p.name = @p0 AND t.`key` = @p1 ORDER BY s.ID", topic, key));
        }

        protected static string ScoreTag(string gamecode, string key) {
            // There is no ORDER BY here, so the callers' asserts expect at most one value per game
            // and key.
            return string.Join(",", Rows("SELECT t.value FROM score s JOIN score_tag t ON t.scoreID = s.ID WHERE s.datafeedID = @p0 AND t.`key` = @p1", gamecode, key));
        }

        protected static string Player(int team, int id, string name, int goals = 0, int assists = 0, int plusMinus = 0,
                                       int winners = 0, int powerPlay = 0, string gaa = null, string position = "C", int number = 9) {
            // The name needs at least one space or names[1] throws. Only the first two words are
            // used.
            string[] names = name.Split(' ');
            // A null gaa means a skater and adds no goalie split. Any value adds one with a fixed
            // save percentage of .900, which the card test expects as sv%=.900.
            string goalie = gaa == null ? "" : $"<nhl-player-split-goalie><goals-against-average average='{gaa}'/><save-percentage percentage='.900'/></nhl-player-split-goalie>";
            return $"<nhl-player-splits><team-code id='{team}'/><player-code global-id='{id}'/><name first-name='{names[0]}' last-name='{names[1]}'/>"
                + $"<player-position position='{position}'/><player-number number='{number}'/><nhl-player-split><nhl-player-split-skater><games games='30'/>"
                + $"<goals goals='{goals}'/><assists assists='{assists}'/><plus-minus ratio='{plusMinus}'/><game-winning-goals goals='{winners}'/>"
                + $"<power-play-goals goals='{powerPlay}'/></nhl-player-split-skater>{goalie}</nhl-player-split></nhl-player-splits>";
        }

        protected static string Ranking(string rank, bool tie, string name, string stat, int team = 21) {
            string[] names = name.Split(' ');
            return $"<ranking><ranking ranking='{rank}' tie='{(tie ? "true" : "false")}'/><name first-name='{names[0]}' last-name='{names[1]}'/>"
                + $"<stat stat='{stat}'/><team-code id='{team}'/></ranking>";
        }

        protected static string Game(string code, int visitor, int home, string status, string type = "Regular Season") {
            return $"<nhl-score><gamecode code='{code}'/><gametype type='{type}'/><visiting-team><team-code id='{visitor}'/></visiting-team>"
                + $"<home-team><team-code id='{home}'/></home-team><gamestate status='{status}'/></nhl-score>";
        }

        protected static string Skater(int id, string name, int goals = 0, int assists = 0) {
            string[] names = name.Split(' ');
            return $"<skater><player-code id='{id}'/><name first-name='{names[0]}' last-name='{names[1]}'/><goals goals='{goals}'/><assists assists='{assists}'/></skater>";
        }

        /// <summary>
        /// Because assists is a params array after optional parameters, a caller that wants assists
        /// must also pass strength, emptyNet and penaltyShot positionally.
        /// </summary>
        protected static string Goal(int period, int team, int scorer, string clock, int inGame, int season, string strength = "even",
                                     bool emptyNet = false, bool penaltyShot = false, params int[] assists) {
            // The clock must look like "m:ss". Without a colon, time[1] throws.
            string[] time = clock.Split(':');
            return $"<period-detail period='{period}'><goals><goal><team-code id='{team}'/><time minutes='{time[0]}' seconds='{time[1]}'/><player-code id='{scorer}'/>"
                + $"<goal-strength strength='{strength}' empty-net='{(emptyNet ? "true" : "false")}' penalty-shot='{(penaltyShot ? "true" : "false")}'/>"
                + $"<goal-number game='{inGame}' season='{season}'/><assists>"
                + string.Concat(assists.Select(a => $"<assist><player-code id='{a}'/></assist>")) + "</assists></goal></goals></period-detail>";
        }

        /// <summary>
        /// Tests pass the same sequence twice, or an empty sequence, to check how repeated or
        /// unsequenced goalie entries are combined.
        /// </summary>
        protected static string Goalie(string lastName, int saves, string sequence = "1") {
            return $"<goaltender><name first-name='G' last-name='{lastName}'/><saves saves='{saves}'/><stint-details><stint-detail>"
                + $"<goalie-sequence sequence='{sequence}'/></stint-detail></stint-details></goaltender>";
        }

        /// <summary>
        /// A boxscore file: visiting and home skaters, the goals' period details, visiting and home goalies.
        /// </summary>
        protected static string Boxscore(string visitors, string home, string goals, string visitingGoalies, string homeGoalies) {
            return $"<boxscores><nhl-boxscore><skaters team='visitors'>{visitors}</skaters><skaters team='home'>{home}</skaters>"
                + $"<period-details>{goals}</period-details><goaltenders team='visitors'>{visitingGoalies}</goaltenders>"
                + $"<goaltenders team='home'>{homeGoalies}</goaltenders></nhl-boxscore></boxscores>";
        }

        private static MySqlConnection Connect() {
            // The connection string is built from Globals on every call, so a restored password
            // applies to the next query.
            MySqlConnection connection = new MySqlConnection($"server={Globals.MySQLServer};port={Globals.MySQLPort};user id={Globals.MySQLUserid};"
                + $"password={Globals.MySQLPassword};database={Globals.MySQLdb}");
            connection.Open();
            return connection;
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, object[] values) {
            MySqlCommand command = new MySqlCommand(sql, connection);
            // Placeholders must be named @p0, @p1 and so on, in the order the values are passed.
            for (int v = 0; v < values.Length; v++) {
                command.Parameters.AddWithValue("@p" + v, values[v]);
            }
            return command;
        }
    }
}
