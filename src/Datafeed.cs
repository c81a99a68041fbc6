/*
 * Polls a sports data feed over FTPS and mirrors it into a MySQL content database as topics,
 * stories and key/value tags. ReadFeed is the entry point: it opens both connections, optionally
 * reloads the league and team mappings, then runs each reader in a fixed order and closes both
 * connections. Most readers first compare the remote file's modification time with the one stored
 * on the last pass and skip unchanged files, then parse the XML with LINQ to XML and write through
 * one shared MySqlCommand, mostly inside a BEGIN/COMMIT pair. The team lookup dictionaries, the
 * tracked game list and the last-write times live on the instance, so state carries from one
 * ReadFeed call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

using BLSoft;

using AlexPilotti.FTPS.Client;
using AlexPilotti.FTPS.Common;
using MySql.Data.MySqlClient;

namespace StatsForSYDARIA {
    /// <summary>
    /// Keeps the league and team lookups, the tracked games and the last-write time of each feed
    /// file in fields. The skip-if-unchanged checks and the game tracking therefore only carry over
    /// when the same instance is reused for each ReadFeed call. All database work goes through the
    /// single m_dbCommand on m_dbConn, so every reader has to close its MySqlDataReader before the
    /// next statement runs on that connection.
    /// </summary>
    class Datafeed {
        /// <summary>
        /// Remote file names are relative. FTPConnect first switches to Globals.FtpDir when that
        /// setting is not empty.
        /// </summary>
        private const string TEAMS = "NHL_TEAM_INFO.XML";
        /// <summary>
        /// Holds the same file name as PLAYER_STATS; the readers fetch that file through
        /// PLAYER_STATS.
        /// </summary>
        private const string LEAFS = "NHL_PLAYER_STATS.XML";
        /// <summary>
        /// Postseason player statistics, read by ReadPlayoffTeamLeaders with the same element
        /// layout as PLAYER_STATS.
        /// </summary>
        private const string PLAYER_STATS_PLAYOFFS = "NHL_PLAYER_STATS_POST.XML";

        /// <summary>
        /// Season player statistics. ReadLeafStats and ReadTeamLeaders each download this file
        /// separately, and each checks it against its own last-write time.
        /// </summary>
        private const string PLAYER_STATS = "NHL_PLAYER_STATS.XML";
        /// <summary>
        /// League-wide leader categories, read by ReadLeagueLeaders. LEADERS_PLAYOFFS has the same
        /// layout and feeds ReadPlayoffLeaders.
        /// </summary>
        private const string LEADERS = "NHL_LEADERS.XML";
        private const string LEADERS_PLAYOFFS = "NHL_LEADERS_POST.XML";
        /// <summary>
        /// Conference, division and team standings, read by ReadStandings.
        /// </summary>
        private const string STANDINGS = "NHL_TEAM_STANDINGS.XML";
        /// <summary>
        /// List of the current games. InitGames builds m_games from it, and ReadGames then fetches
        /// per-game boxscore files named from each game code.
        /// </summary>
        private const string LIVE_SCORES = "NHL_LIVE.XML";

        /// <summary>
        /// Set by InitGames whenever the game list is rebuilt, from the gametype of the first game
        /// in the live file. BuildBoxscore uses it to number overtime periods.
        /// </summary>
        private bool m_playoffs = false;

        /// <summary>
        /// One player's season line from a player stats file. Goalies fill gp, gaa and
        /// savePercentage; skaters fill the scoring fields. The fields of the other kind keep their
        /// defaults.
        /// </summary>
        public class TeamPlayer {
            public int id = 0;
            public string fname = string.Empty;
            public string lname = string.Empty;
            public bool isGoalie = false;
            public int gp = 0;
            /// <summary>
            /// Kept as the feed's text, like savePercentage. It is written to tags unchanged and
            /// sorted as text in the GAA leader lists.
            /// </summary>
            public string gaa = string.Empty;
            public string savePercentage = string.Empty;
            public int goals = 0;
            public int assists = 0;
            /// <summary>
            /// Not read from the feed: the readers set it to goals plus assists.
            /// </summary>
            public int points = 0;
            public int plusMinus = 0;
            public int gameWinningGoals = 0;
            public int powerPlayGoals = 0;
            public int jerseyNumber = 0;
            public string position = string.Empty;
        };
        /// <summary>
        /// Links a feed player to the player card story already in the database during
        /// ReadLeafStats.
        /// </summary>
        public class CurrentLeaf {
            /// <summary>
            /// Set when the player appears in the current file. Stories still false after the pass
            /// are deleted.
            /// </summary>
            public bool found = false;
            /// <summary>
            /// Story row ID. It is -1 until filled from the query.
            /// </summary>
            public int id = -1;
        }
        /// <summary>
        /// One row of a team leader list, as passed to WriteTeamLeaders.
        /// </summary>
        public class TeamLeader {
            /// <summary>
            /// Text rank such as "3" or "T2", assigned after sorting.
            /// </summary>
            public string rank = string.Empty;
            public string name = string.Empty;
            /// <summary>
            /// Already formatted for display, for example "+4" for plus-minus.
            /// </summary>
            public string stat = string.Empty;
        };
        /// <summary>
        /// One entry of a league leader category from the leaders files.
        /// </summary>
        public class Player {
            /// <summary>
            /// Comes from the feed's tie attribute. When true, rank gets a "T" prefix.
            /// </summary>
            public bool tie = false;
            public string rank = string.Empty;
            public string fname = string.Empty;
            public string lname = string.Empty;
            public string stat = string.Empty;
            /// <summary>
            /// Team code looked up in m_teamTricodes by the entry's feed team id.
            /// </summary>
            public string team = string.Empty;
        };
        /// <summary>
        /// One team's standings line. ReadStandings fills the feed id, names and ranks for sorting.
        /// It then projects new Team objects holding just tricode and the counts, and hands those
        /// to WriteStanding.
        /// </summary>
        public class Team {
            /// <summary>
            /// Feed team id, the key into m_teamTricodes.
            /// </summary>
            public int id = 0;
            public string conference = string.Empty;
            public string division = string.Empty;
            public string tricode = string.Empty;
            public int leagueRank = 0;
            public int conferenceRank = 0;
            public int divisionRank = 0;
            public int gp = 0;
            public int w = 0;
            public int l = 0;
            public int otl = 0;
            public int pts = 0;
        }
        
        /// <summary>
        /// Maps league.datafeedChar to league.ID. UpdateDatabase runs only when this holds the
        /// "NHL" key. ReadLeagues or ReadTeams add that key, and those run only when ReadFeed is
        /// called with readAll.
        /// </summary>
        private Dictionary<string, int> m_leagueIDs = new Dictionary<string, int>();
        /// <summary>
        /// Maps "NHL" plus the feed team id to team.ID; filled by ReadTeams.
        /// </summary>
        private Dictionary<string, int> m_teamIDs = new Dictionary<string, int>();
        /// <summary>
        /// Maps the feed team id to the team.code stored in the database. It supplies the team
        /// labels for league leaders, standings and boxscores. A feed id missing here throws
        /// KeyNotFoundException where it is used.
        /// </summary>
        private Dictionary<int, string> m_teamTricodes = new Dictionary<int, string>();
        /// <summary>
        /// Maps the feed team id to the upper-cased alias from the team info file. Its keys decide
        /// which teams ReadTeamLeaders and ReadPlayoffTeamLeaders walk, and its values name their
        /// topics.
        /// </summary>
        private Dictionary<int, string> m_tricodes = new Dictionary<int, string>();
        /// <summary>
        /// Games from the live scores file. The list is kept across calls so boxscore progress such
        /// as finalBoxscoreRead and the score id is remembered; InitGames decides when to rebuild
        /// it.
        /// </summary>
        private List<Game> m_games = new List<Game>();

        /// <summary>
        /// Local folder emptied by DeleteOldXML. The readers here load their XML straight from FTP
        /// streams without writing into it.
        /// </summary>
        private string downloadDir = Globals.dataDir + "\\ftp\\";

        /// <summary>
        /// Modification times of the remote files at the last read, one per reader. Starting at
        /// DateTime.MinValue makes the first call read each file. After that, a file is reread only
        /// when its remote time differs from the stored one.
        /// </summary>
        private DateTime m_leafsLastWrite = DateTime.MinValue;
        private DateTime m_teamLeadersLastWrite = DateTime.MinValue;
        private DateTime m_playoffTeamLeadersLastWrite = DateTime.MinValue;
        private DateTime m_leadersLastWrite = DateTime.MinValue;
        private DateTime m_playoffLeadersLastWrite = DateTime.MinValue;
        private DateTime m_standingsLastWrite = DateTime.MinValue;
        private DateTime m_liveScoresLastWrite = DateTime.MinValue;

        /// <summary>
        /// Created anew by each FTPConnect and closed by FTPDisconnect.
        /// </summary>
        private FTPSClient m_ftp;
        /// <summary>
        /// Replaced by DBInit on every ReadFeed, so the instance made by the constructor only
        /// serves until the first pass.
        /// </summary>
        private MySqlConnection m_dbConn;
        /// <summary>
        /// Shared by every query in the class. CommandText and Parameters are overwritten for each
        /// statement, and LastInsertedId is read right after each INSERT, before the command is
        /// reused.
        /// </summary>
        private MySqlCommand m_dbCommand;

        /// <summary>
        /// Creates placeholders. ReadFeed calls DBInit, which builds the real connection from
        /// Globals and attaches it to the command.
        /// </summary>
        public Datafeed() {
            m_dbConn = new MySqlConnection();
            m_dbCommand = new MySqlCommand();
            this.m_dbCommand.CommandType = System.Data.CommandType.Text;
        }
        /// <summary>
        /// Runs one polling pass. readAll reloads the league and team mappings, which must be
        /// loaded at least once on this instance before the readers can label teams or
        /// UpdateDatabase can run. The readers log their failures instead of throwing, so a bad
        /// file does not stop the ones after it.
        /// </summary>
        public void ReadFeed(bool readAll) {
            // Builds a fresh connection before the FTP attempt. If FTP fails, that connection is
            // never opened.
            this.DBInit();
            // The FTP session must exist before any reader runs, since the readers ask the server
            // for file times and contents.
            if (!this.FTPConnect()) {
                return;
            }
            // On a database failure, the FTP session opened above is closed before returning.
            if (!this.DBConnect()) {
                this.FTPDisconnect();
                return;
            }

            ErrorLog.Log("Connected to both FTP and DB");

            // ReadLeagues has to come before ReadTeams. ReadTeams takes the league ID from the
            // m_leagueIDs entry that ReadLeagues loads, and only otherwise looks it up or inserts
            // it itself.
            if (readAll) {
                this.ReadLeagues();
                this.ReadTeams();
            }
            // The leader and standings readers depend on m_tricodes and m_teamTricodes from
            // ReadTeams, filled either in this call or in an earlier one.
            this.ReadLeafStats();
            this.ReadTeamLeaders();
            this.ReadPlayoffTeamLeaders();
            this.ReadLeagueLeaders();
            this.ReadPlayoffLeaders();
            this.ReadStandings();
            // Boxscores go last. UpdateDatabase, reached from here, needs the league ID in
            // m_leagueIDs.
            this.ReadBoxscores();

            // The database is closed before the FTP session, after every reader has sent its
            // COMMIT or its ROLLBACK.
            this.DBDisconnect();
            this.FTPDisconnect();
        }

        /// <summary>
        /// Passed to the FTPS client as the server certificate check. It accepts the certificate
        /// only when .NET reports no SSL policy errors, so a name mismatch, an untrusted chain or a
        /// missing certificate fails the TLS handshake and FTPConnect returns false.
        /// </summary>
        private static bool ValidateFtpServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Opens an FTPS session and changes into Globals.FtpDir. Returns true only when both
        /// succeed. Every error is logged with ErrorLogType.FileWrite and yields false, so ReadFeed
        /// stops before touching the database.
        /// </summary>
        private bool FTPConnect() {
            bool bGood = false;
            try {
                this.m_ftp = new AlexPilotti.FTPS.Client.FTPSClient();

                // Port 21, with TLS required on the control channel and requested on the data
                // channel; credentials come from Globals.
                this.m_ftp.Connect(Globals.FtpUrl,
                               21,
                               new NetworkCredential(Globals.FtpUserid, Globals.FtpPassword),
                               ESSLSupportMode.ControlChannelRequired | ESSLSupportMode.DataChannelRequested,
                               new RemoteCertificateValidationCallback(ValidateFtpServerCertificate),
                               new X509Certificate(), // We send an empty certificate to the server.
                               0,
                               0,
                               0,
                               -1);

                // A failed directory change closes the session that is already open, so nothing
                // stays connected when false is returned.
                try {
                    // An empty FtpDir leaves the session in the login directory.
                    if (Globals.FtpDir.Length > 0) {
                        this.m_ftp.SetCurrentDirectory(Globals.FtpDir);
                    }

                    bGood = true;

                } catch (Exception ex) {
                    this.m_ftp.Close();
                    ErrorLog.Log(ErrorLogType.FileWrite, ex.Message);
                }

            } catch (Exception ex) {
                // ReadFeed returns without calling FTPDisconnect on this path, so nothing else
                // touches this client.
                ErrorLog.Log(ErrorLogType.FileWrite, ex.Message);
            }
            return bGood;
        }
        /// <summary>
        /// Errors from Close are swallowed so the pass still ends cleanly after a dropped session.
        /// </summary>
        private void FTPDisconnect() {
            try {
                this.m_ftp.Close();
            } catch { }
        }
        /// <summary>
        /// Builds the MySQL connection string from Globals, with a 30 second connect timeout, a 60
        /// second default command timeout and the utf8 character set. A new MySqlConnection is made
        /// on every call and bound to the shared command, so each ReadFeed pass works on its own
        /// connection.
        /// </summary>
        private void DBInit() {
            string connStr = string.Format("data source={0};user id={1};password={2};" +
                "database={3};port={4};Connect Timeout=30;Default Command Timeout=60;CharSet=utf8",
                Globals.MySQLServer, Globals.MySQLUserid, Globals.MySQLPassword, Globals.MySQLdb, Globals.MySQLPort);
            this.m_dbConn = new MySqlConnection(connStr);
            this.m_dbCommand.CommandType = System.Data.CommandType.Text;
            this.m_dbCommand.Connection = this.m_dbConn;
        }
        private void SetQuery(string query, params object[] values) {
            // Without this, the parameters of the previous SetQuery would stay attached and the
            // same @p names would be added again.
            this.m_dbCommand.Parameters.Clear();
            for (int v = 0; v < values.Length; v++) {
                // A null value is bound as an empty string, so feed text from a missing attribute
                // is stored as '' rather than NULL.
                this.m_dbCommand.Parameters.AddWithValue("@p" + v, values[v] ?? string.Empty);
            }
            this.m_dbCommand.CommandText = query;
        }
        /// <summary>
        /// Opens the connection unless it is already open. On failure it logs and returns false so
        /// ReadFeed can abort.
        /// </summary>
        private bool DBConnect() {
            try {
                if (this.m_dbConn.State != System.Data.ConnectionState.Open) {
                    this.m_dbConn.Open();
                }
            } catch (Exception ex) {
                ErrorLog.Log("Error connecting to the server: " + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Closes the connection. The return value reports success, but ReadFeed does not use it.
        /// </summary>
        private bool DBDisconnect() {
            try {
                this.m_dbConn.Close();
            } catch (Exception ex) {
                ErrorLog.Log("Error disconnecting to the server: " + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Undoes the writes of a reader that failed after its BEGIN, so the next BEGIN on the
        /// shared connection does not commit them. Sent on every failure; without an open
        /// transaction it does nothing.
        /// </summary>
        private void DBRollback() {
            try {
                this.m_dbCommand.CommandText = "ROLLBACK";
                this.m_dbCommand.ExecuteNonQuery();
            } catch { }
        }
        /// <summary>
        /// Deletes every file directly inside downloadDir and leaves subfolders alone. A missing
        /// folder or the first failing delete stops the loop, and the error is only logged.
        /// </summary>
        private void DeleteOldXML() {
            try {
                // Delete old xml files
                DirectoryInfo dirInfo = new DirectoryInfo(this.downloadDir);
                FileInfo[] fileInfo = dirInfo.GetFiles();
                foreach (FileInfo file in fileInfo) {
                    file.Delete();
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Reloads m_leagueIDs from the league table, keyed by datafeedChar. Rows with a NULL
        /// datafeedChar are skipped, and for duplicate values the first row returned wins.
        /// m_teamIDs is cleared here too; ReadTeams, which ReadFeed calls next, rebuilds it.
        /// </summary>
        private void ReadLeagues() {
            this.m_leagueIDs.Clear();
            this.m_teamIDs.Clear();
            try {

                this.m_dbCommand.CommandText = "SELECT ID, datafeedChar FROM league";
                MySqlDataReader reader = this.m_dbCommand.ExecuteReader();
                string feedChar = string.Empty;
                if (reader.HasRows) {
                    while (reader.Read()) {
                        // Column 1 is datafeedChar, and a NULL value cannot serve as a dictionary
                        // key.
                        if(!reader.IsDBNull(1)) {
                            feedChar = reader.GetString(1);
                            if(!this.m_leagueIDs.ContainsKey(feedChar)) {
                                this.m_leagueIDs.Add(feedChar, reader.GetInt32(0));
                            }
                        }
                    }
                }
                // The reader has to be closed before the shared command runs anything else on this
                // connection.
                reader.Close();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Loads the team info file and syncs it into the team table. It fills m_tricodes from the
        /// feed, makes sure a league row tagged "NHL" exists, and finds or creates one team row per
        /// feed team. Finally it rebuilds m_teamTricodes from the database. Any exception logs and
        /// ends the method, leaving the dictionaries as far as they got.
        /// </summary>
        private void ReadTeams() {
            try {
                // There is no modification-time check here: this file is read on every ReadFeed
                // call with readAll.
                FTPStream xmlStream = this.m_ftp.GetFile(TEAMS);
                XDocument xDoc = XDocument.Load(xmlStream);
                xmlStream.Close();

                // The query is deferred, so each foreach below evaluates it again. A team element
                // missing its id attribute makes the int cast throw.
                var teams = from item in xDoc.Descendants("team") select new { id = (int)item.Attribute("id"), city = (string)item.Attribute("city"), nickname = (string)item.Attribute("name"), tricode = (string)item.Attribute("alias") };

                // Rebuilt from scratch. A feed id listed twice makes Add throw, which ends the
                // method before the database work.
                this.m_tricodes.Clear();
                foreach (var team in teams) {
                    // ToUpper throws when the alias attribute is missing, since the cast then
                    // yields null.
                    this.m_tricodes.Add(team.id, team.tricode.ToUpper());
                }

                int leagueID;
                // Prefers the ID cached by ReadLeagues. Otherwise it finds the league by code and
                // tags it, or creates it.
                if (this.m_leagueIDs.ContainsKey("NHL")) {
                    leagueID = this.m_leagueIDs["NHL"];
                } else {
                    // Handles a league that exists without a datafeedChar: its ID is taken and the
                    // row is tagged, so the next ReadLeagues finds it by datafeedChar.
                    this.m_dbCommand.CommandText = "SELECT ID FROM league WHERE code = 'NHL'";
                    MySqlDataReader reader = this.m_dbCommand.ExecuteReader();
                    if (reader.HasRows) {
                        reader.Read();
                        leagueID = reader.GetInt32(0);
                        this.m_leagueIDs.Add("NHL", leagueID);
                        reader.Close();

                        this.m_dbCommand.CommandText = string.Format("UPDATE league SET datafeedChar='NHL' WHERE ID = {0}", leagueID);
                        this.m_dbCommand.ExecuteNonQuery();
                    } else {
                        reader.Close();

                        // With no league row at all, one is inserted with code, name and
                        // datafeedChar all set, and its new ID is taken.
                        this.m_dbCommand.CommandText = "INSERT INTO league (code, name, datafeedChar) VALUES ('NHL', 'NHL', 'NHL')";
                        this.m_dbCommand.ExecuteNonQuery();

                        // LastInsertedId belongs to the INSERT just run on this command, so it
                        // must be read before the command is reused.
                        leagueID = (int)this.m_dbCommand.LastInsertedId;
                        this.m_leagueIDs.Add("NHL", leagueID);
                    }
                }

                int teamID;
                this.m_teamIDs.Clear();
                string feedID;
                // Each team is looked up in up to three steps. For example, feed id 21 gives
                // feedID "NHL21". The first lookup is by datafeedChar = "NHL21". The second is by
                // code = "21" within the league, and that row is then tagged with "NHL21".
                // Otherwise a new row is inserted with the alias as code and "NHL21" as
                // datafeedChar.
                foreach (var team in teams) {
                    feedID = string.Format("{0}{1}", "NHL", team.id);
                    this.m_dbCommand.CommandText = string.Format("SELECT ID FROM team WHERE datafeedChar='{0}'", feedID);
                    MySqlDataReader reader = this.m_dbCommand.ExecuteReader();
                    if (reader.HasRows) {
                        reader.Read();
                        teamID = reader.GetInt32(0);
                        // ContainsKey guards against two feed teams resolving to the same feedID.
                        if (!this.m_teamIDs.ContainsKey(feedID)) {
                            this.m_teamIDs.Add(feedID, teamID);
                        }
                        reader.Close();
                    } else {
                        reader.Close();

                        // This second lookup compares code with the numeric feed id, not with the
                        // alias.
                        this.m_dbCommand.CommandText = string.Format("SELECT ID FROM team WHERE code = '{0}' AND leagueID = {1}", team.id, leagueID);
                        reader = this.m_dbCommand.ExecuteReader();
                        if (reader.HasRows) {
                            reader.Read();
                            teamID = reader.GetInt32(0);
                            if (!this.m_teamIDs.ContainsKey(feedID)) {
                                this.m_teamIDs.Add(feedID, teamID);
                            }
                            reader.Close();

                            this.m_dbCommand.CommandText = string.Format("UPDATE team SET datafeedChar='{0}' WHERE ID = {1}", feedID, teamID);
                            this.m_dbCommand.ExecuteNonQuery();
                        } else {
                            reader.Close();

                            // New teams take the feed alias as code, the nickname as name and the
                            // city as location. The text goes in through parameters.
                            this.SetQuery("INSERT INTO team (code, name, location, datafeedChar, leagueID) VALUES (@p0, @p1, @p2, @p3, @p4)", team.tricode, team.nickname, team.city, feedID, leagueID);
                            this.m_dbCommand.ExecuteNonQuery();

                            teamID = (int)this.m_dbCommand.LastInsertedId;
                            if (!this.m_teamIDs.ContainsKey(feedID)) {
                                this.m_teamIDs.Add(feedID, teamID);
                            }
                        }
                    }
                }
                //Get Current Team Tricodes
                this.m_teamTricodes.Clear();
                // Runs after the loop, so rows inserted or tagged above are included in the
                // tricode map.
                this.m_dbCommand.CommandText = string.Format("SELECT code, datafeedChar FROM team WHERE leagueID={0}", leagueID);
                MySqlDataReader xReader = this.m_dbCommand.ExecuteReader();
                if (xReader.HasRows) {
                    while (xReader.Read()) {
                        int datafeedID = 0;
                        string datafeedChar = xReader.IsDBNull(1) ? string.Empty : xReader.GetString(1);
                        // Only "NHL<number>" values map, e.g. "NHL21" gives key 21; other rows in
                        // the league, those without a datafeedChar too, are skipped. This reads
                        // the code column, so a code changed in the database wins over the feed
                        // alias.
                        if (datafeedChar.StartsWith("NHL") && int.TryParse(datafeedChar.Substring(3), out datafeedID)) {
                            if (!this.m_teamTricodes.ContainsKey(datafeedID)) {
                                this.m_teamTricodes.Add(datafeedID, xReader.GetString(0));
                            }
                        }
                    }
                }
                xReader.Close();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Syncs the player card stories for the team with feed id 21 from the season player stats
        /// file. Each player matches a story where story.datafeedID equals the player's global-id.
        /// Matched stories get their tags updated, unmatched players get a new story with tags, and
        /// stories whose player is no longer in the file are deleted. The writes run between BEGIN
        /// and COMMIT; any exception logs and calls DBRollback.
        /// </summary>
        private void ReadLeafStats() {
            // Filled from the file before any database work, so a parse error stops the method
            // before BEGIN.
            List<TeamPlayer> currentLeafs = new List<TeamPlayer>();

            try {
                // .Value throws when the server returns no time; the catch below logs it.
                DateTime xWrite = this.m_ftp.GetFileModificationTime(Datafeed.PLAYER_STATS).Value;
                // Exact equality with the time stored on the last pass means the file is
                // unchanged, and the whole method is skipped.
                if (xWrite == this.m_leafsLastWrite) {
                    return;
                }

                FTPStream xmlStream = this.m_ftp.GetFile(Datafeed.PLAYER_STATS);
                XDocument xDoc = XDocument.Load(xmlStream);
                xmlStream.Close();

                // Recorded before the database writes, so this version of the file is skipped on
                // later calls whether or not the writes below succeed.
                this.m_leafsLastWrite = this.m_ftp.GetFileModificationTime(Datafeed.PLAYER_STATS).Value;

                ErrorLog.Log("Reading " + Datafeed.PLAYER_STATS);

                // Every player in the file needs a team-code id. Players of the selected team also
                // need all the skater elements read here, goalies included, because each int cast
                // throws on a missing element or attribute. Only the goalie split is optional: it
                // is null for skaters.
                var players = from item in xDoc.Descendants("nhl-player-splits")
                              where (int)item.Element("team-code").Attribute("id") == 21
                              select new {id = (int)item.Element("player-code").Attribute("global-id"), 
                                  fname = (string)item.Element("name").Attribute("first-name"),
                                  lname = (string)item.Element("name").Attribute("last-name"), 
                                  position = (string)item.Element("player-position").Attribute("position"),
                                  jerseyNumber = (int)item.Element("player-number").Attribute("number"),
                                  gp = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("games").Attribute("games"),
                                  goals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("goals").Attribute("goals"),
                                  assists = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("assists").Attribute("assists"),
                                  plusminus = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("plus-minus").Attribute("ratio"),
                                  gameWinningGoals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("game-winning-goals").Attribute("goals"),
                                  powerPlayGoals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("power-play-goals").Attribute("goals"),
                                  goalieStats = item.Element("nhl-player-split").Element("nhl-player-split-goalie")
                              };
                // Enumerating the deferred query here is where a malformed player element throws.
                foreach (var player in players) {
                    TeamPlayer currentPlayer = new TeamPlayer() {
                        id = player.id,
                        fname = player.fname,
                        lname = player.lname,
                        jerseyNumber = player.jerseyNumber,
                        position = player.position
                    };
                    // A player counts as a goalie when the goalie split element exists. Goalies
                    // keep only games played and the two text stats; skaters keep only the scoring
                    // stats.
                    if (player.goalieStats != null) {
                        currentPlayer.isGoalie = true;
                        // A goalie's games played comes from the skater split, because the goalie
                        // split is only read for gaa and save percentage.
                        currentPlayer.gp = player.gp;
                        currentPlayer.gaa = (string)player.goalieStats.Element("goals-against-average").Attribute("average");
                        currentPlayer.savePercentage = (string)player.goalieStats.Element("save-percentage").Attribute("percentage");

                    } else {
                        currentPlayer.goals = player.goals;
                        currentPlayer.assists = player.assists;
                        // For example, 12 goals and 20 assists give 32 points.
                        currentPlayer.points = currentPlayer.goals + currentPlayer.assists; 
                        currentPlayer.plusMinus = player.plusminus;
                        currentPlayer.gameWinningGoals = player.gameWinningGoals;
                        currentPlayer.powerPlayGoals = player.powerPlayGoals;
                    }
                    currentLeafs.Add(currentPlayer);
                }

                // Get the id of the player card story topic
                int leafiesTopicID = 0;
                // Maps a feed player global-id to the card story already stored for it. Story rows
                // with a NULL datafeedID are not loaded, so they are never updated or deleted
                // here. Of two stories with the same datafeedID only the first is loaded; the
                // other is left alone the same way.
                Dictionary<int, CurrentLeaf> existingLeafIDs = new Dictionary<int, CurrentLeaf>();
                // The topic is matched by exact name. When it is missing, it is created below and
                // the story lookup is skipped, so every player goes down the create path.
                this.m_dbCommand.CommandText = "SELECT id FROM story_topic WHERE name='Leafs Player Cards'";
                MySqlDataReader reader = this.m_dbCommand.ExecuteReader();
                if (reader.HasRows) {
                    reader.Read();
                    leafiesTopicID = reader.GetInt32(0);
                    reader.Close();
                    // Only stories under this topic are considered, so a datafeedID used by a
                    // story under another topic does not match.
                    this.m_dbCommand.CommandText = string.Format("SELECT ID, datafeedID FROM story WHERE topicID={0}", leafiesTopicID);
                    reader = this.m_dbCommand.ExecuteReader();
                    if (reader.HasRows) {
                        while (reader.Read()) {
                            if (!reader.IsDBNull(1) && !existingLeafIDs.ContainsKey(reader.GetInt32(1))) {
                                CurrentLeaf leaf = new CurrentLeaf();
                                leaf.id = reader.GetInt32(0);
                                existingLeafIDs.Add(reader.GetInt32(1), leaf);
                            }
                        }
                    }
                    reader.Close();
                } else {
                    reader.Close();

                    // broadcastName is set to the same text as name.
                    this.m_dbCommand.CommandText = "INSERT INTO story_topic (name, broadcastName) VALUES ('Leafs Player Cards', 'Leafs Player Cards')";
                    this.m_dbCommand.ExecuteNonQuery();

                    leafiesTopicID = (int)this.m_dbCommand.LastInsertedId;
                }

                // BEGIN and COMMIT are sent as plain statements on the shared connection, so the
                // inserts, updates and deletes of this pass are committed together, or rolled
                // back together in the catch below.
                this.m_dbCommand.CommandText = "BEGIN";
                // Sent after the lookups and before the first write, so every write up to COMMIT
                // joins the transaction.
                this.m_dbCommand.ExecuteNonQuery();

                foreach (TeamPlayer player in currentLeafs) {
                    // On the update path, the story row, its header and its fname/lname tags are
                    // left as they are. Only position, jersey and the stat tags are refreshed.
                    if (existingLeafIDs.ContainsKey(player.id)) {  // Update
                        // Marked before the writes, so the story is kept even when the inner catch
                        // skips this player.
                        existingLeafIDs[player.id].found = true;

                        // The matched story's row ID, used in every tag statement for this player.
                        int sydariaStoryID = existingLeafIDs[player.id].id;
                        // Errors while updating one player are swallowed and the loop moves on to
                        // the next player. The transaction stays open, and the other players'
                        // writes are still committed.
                        try {
                            // position and jersey are written as insert-if-missing. This also adds
                            // them to skater stories that were created without them.
                            this.m_dbCommand.CommandText = string.Format("SELECT ID FROM story_tag WHERE storyID={0} AND `key` = 'position'", sydariaStoryID);
                            reader = this.m_dbCommand.ExecuteReader();
                            bool exists = reader.HasRows;
                            reader.Close();
                            if (exists) {
                                this.SetQuery("UPDATE story_tag SET value = @p0 WHERE storyID = @p1 AND `key` = 'position'", player.position, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                            } else {
                                this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'position', @p1, 'text')", sydariaStoryID, player.position);
                                this.m_dbCommand.ExecuteNonQuery();
                            }

                            this.m_dbCommand.CommandText = string.Format("SELECT ID FROM story_tag WHERE storyID={0} AND `key` = 'jersey'", sydariaStoryID);
                            reader = this.m_dbCommand.ExecuteReader();
                            exists = reader.HasRows;
                            reader.Close();
                            if (exists) {
                                // Jersey and count values are ints formatted into the SQL text and
                                // stored quoted; for example, jersey 7 becomes '7'.
                                this.m_dbCommand.CommandText = string.Format("UPDATE story_tag SET value = '{0}' WHERE storyID = {1} AND `key` = 'jersey'", player.jerseyNumber, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                            } else {
                                this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'jersey', '{1}', 'number')", sydariaStoryID, player.jerseyNumber);
                                this.m_dbCommand.ExecuteNonQuery();
                            }

                            // The stat tags are only UPDATEd, so a story missing one of them does
                            // not get it here.
                            if (player.isGoalie) {
                                this.m_dbCommand.CommandText = string.Format("UPDATE story_tag SET value = '{0}' WHERE storyID = {1} AND `key` = 'gp'", player.gp, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.SetQuery("UPDATE story_tag SET value = @p0 WHERE storyID = @p1 AND `key` = 'sv%'", player.savePercentage, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.SetQuery("UPDATE story_tag SET value = @p0 WHERE storyID = @p1 AND `key` = 'gaa'", player.gaa, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                            } else {
                                this.m_dbCommand.CommandText = string.Format("UPDATE story_tag SET value = '{0}' WHERE storyID = {1} AND `key` = 'g'", player.goals, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("UPDATE story_tag SET value = '{0}' WHERE storyID = {1} AND `key` = 'a'", player.assists, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("UPDATE story_tag SET value = '{0}' WHERE storyID = {1} AND `key` = 'pts'", player.points, sydariaStoryID);
                                this.m_dbCommand.ExecuteNonQuery();
                            }
                        } catch {
                            continue;
                        }
                    } else { // Create
                        // On the create path, a new story is headed "first last", with storyText
                        // 'Player Card' and output 0. It is linked to the topic and, through
                        // datafeedID, to the player's global-id.
                        string fullname = string.Format("{0} {1}", player.fname, player.lname);

                        this.SetQuery("INSERT INTO story (header, storyText, topicID, datafeedID, output) VALUES (@p0, 'Player Card', @p1, @p2, 0)", fullname, leafiesTopicID, player.id);
                        this.m_dbCommand.ExecuteNonQuery();

                        // Read right after the story INSERT so the tags below attach to that
                        // story.
                        int sydariaStoryID = (int)this.m_dbCommand.LastInsertedId;

                        this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'fname', @p1, 'text')", sydariaStoryID, player.fname);
                        this.m_dbCommand.ExecuteNonQuery();
                        this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'lname', @p1, 'text')", sydariaStoryID, player.lname);
                        this.m_dbCommand.ExecuteNonQuery();

                        // Goalie cards get position, jersey and the goalie stats. Skater cards get
                        // an isgoalie flag plus goals, assists and points, but no position or
                        // jersey until the update path of a later run adds them.
                        if (player.isGoalie) {
                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'position', @p1, 'text')", sydariaStoryID, player.position);
                            this.m_dbCommand.ExecuteNonQuery();
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'jersey', '{1}', 'number')", sydariaStoryID, player.jerseyNumber);
                            this.m_dbCommand.ExecuteNonQuery();
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'gp', '{1}', 'number')", sydariaStoryID, player.gp);
                            this.m_dbCommand.ExecuteNonQuery();
                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'sv%', @p1, 'number')", sydariaStoryID, player.savePercentage);
                            this.m_dbCommand.ExecuteNonQuery();
                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'gaa', @p1, 'number')", sydariaStoryID, player.gaa);
                            this.m_dbCommand.ExecuteNonQuery();
                        } else {
                            // string.Format turns false into "False", which is the text stored in
                            // the isgoalie tag.
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'isgoalie', '{1}', 'boolean')", sydariaStoryID, false);
                            this.m_dbCommand.ExecuteNonQuery();
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'g', '{1}', 'number')", sydariaStoryID, player.goals);
                            this.m_dbCommand.ExecuteNonQuery();
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'a', '{1}', 'number')", sydariaStoryID, player.assists);
                            this.m_dbCommand.ExecuteNonQuery();
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'pts', '{1}', 'number')", sydariaStoryID, player.points);
                            this.m_dbCommand.ExecuteNonQuery();
                        }
                    }
                }
                // Stories loaded at the start but not matched by any player in this file are
                // deleted. Only the story row is deleted here.
                foreach (int datafeedID in existingLeafIDs.Keys) {
                    if (!existingLeafIDs[datafeedID].found) {
                        this.m_dbCommand.CommandText = string.Format("DELETE FROM story WHERE id = {0}", existingLeafIDs[datafeedID].id);
                        this.m_dbCommand.ExecuteNonQuery();
                    }
                }

                // Makes the whole pass visible at once. Readers that run later start their own
                // BEGIN.
                this.m_dbCommand.CommandText = "COMMIT";
                this.m_dbCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                this.DBRollback();
            }
        }
        /// <summary>
        /// Builds per-team leader lists from the season player stats file for every team in
        /// m_tricodes. The skater lists cover points, goals, assists, plus-minus, game-winning
        /// goals and power-play goals, and the goalie list covers GAA. Each list keeps the top 10
        /// after sorting, gets text ranks with ties, and is handed to WriteTeamLeaders. An
        /// exception outside WriteTeamLeaders rolls back all teams; a failure inside it is only
        /// logged.
        /// </summary>
        private void ReadTeamLeaders() {
            try {
                // Uses its own m_teamLeadersLastWrite, so it still reads the file when
                // ReadLeafStats has just read the same version.
                DateTime xWrite = this.m_ftp.GetFileModificationTime(Datafeed.PLAYER_STATS).Value;
                if (xWrite == this.m_teamLeadersLastWrite) {
                    return;
                }

                FTPStream xmlStream = this.m_ftp.GetFile(Datafeed.PLAYER_STATS);
                XDocument xDoc = XDocument.Load(xmlStream);
                xmlStream.Close();

                this.m_teamLeadersLastWrite = this.m_ftp.GetFileModificationTime(Datafeed.PLAYER_STATS).Value;

                ErrorLog.Log("Reading " + Datafeed.PLAYER_STATS);

                this.m_dbCommand.CommandText = "BEGIN";
                this.m_dbCommand.ExecuteNonQuery();
                
                // When m_tricodes is empty, as on an instance that never ran ReadTeams, nothing is
                // written, but BEGIN and COMMIT still run and the time is already stored.
                foreach (int teamID in this.m_tricodes.Keys) {
                    List<TeamPlayer> currentTeamLeaders = new List<TeamPlayer>();
                    // Same projection as in ReadLeafStats, filtered to this team's feed id, and
                    // the same elements are required.
                    var players = from item in xDoc.Descendants("nhl-player-splits")
                                  where (int)item.Element("team-code").Attribute("id") == teamID
                                  select new {
                                      id = (int)item.Element("player-code").Attribute("global-id"),
                                      fname = (string)item.Element("name").Attribute("first-name"),
                                      lname = (string)item.Element("name").Attribute("last-name"),
                                      position = (string)item.Element("player-position").Attribute("position"),
                                      jerseyNumber = (int)item.Element("player-number").Attribute("number"),
                                      gp = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("games").Attribute("games"),
                                      goals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("goals").Attribute("goals"),
                                      assists = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("assists").Attribute("assists"),
                                      plusminus = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("plus-minus").Attribute("ratio"),
                                      gameWinningGoals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("game-winning-goals").Attribute("goals"),
                                      powerPlayGoals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("power-play-goals").Attribute("goals"),
                                      goalieStats = item.Element("nhl-player-split").Element("nhl-player-split-goalie")
                                  };
                    // Count() runs the query once, and the foreach below runs it again. Teams
                    // without players in the file get no topics written, so their old leader
                    // stories stay.
                    if (players.Count() == 0) {
                        continue;
                    }
                    foreach (var player in players) {
                        TeamPlayer currentLeader = new TeamPlayer();
                        currentLeader.id = player.id;
                        currentLeader.fname = player.fname;
                        currentLeader.lname = player.lname;
                        currentLeader.jerseyNumber = player.jerseyNumber;
                        currentLeader.position = player.position;
                        if (player.goalieStats != null) {
                            currentLeader.isGoalie = true;
                            currentLeader.gp = player.gp;
                            currentLeader.gaa = (string)player.goalieStats.Element("goals-against-average").Attribute("average");
                            currentLeader.savePercentage = (string)player.goalieStats.Element("save-percentage").Attribute("percentage");

                        } else {
                            currentLeader.goals = player.goals;
                            currentLeader.assists = player.assists;
                            currentLeader.points = currentLeader.goals + currentLeader.assists;
                            currentLeader.plusMinus = player.plusminus;
                            currentLeader.gameWinningGoals = player.gameWinningGoals;
                            currentLeader.powerPlayGoals = player.powerPlayGoals;
                        }
                        currentTeamLeaders.Add(currentLeader);
                    }

                    // Goalies are excluded from the skater lists. The name is the first initial, a
                    // period, a space and the last name, for example "A. Lastname". An empty first
                    // name throws and rolls back the whole pass.
                    var teamPoints = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.points descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.points.ToString() };
                    // Ranks are assigned after Take(10), so the cut does not see a tie that
                    // continues past the tenth player. A 10th player equal only to the 11th is
                    // ranked plain "10".
                    var topPoints = teamPoints.Take(10).ToList();
                    string tieRank = string.Empty;
                    string currentStat = string.Empty;
                    // Each entry is compared with the running tie value and with its successor.
                    // For stats 10, 8, 8, 8, 5: index 0 differs from the next and gets "1". Index
                    // 1 equals the next, so currentStat becomes "8", tieRank becomes "T2" and it
                    // gets "T2". Indexes 2 and 3 match currentStat and get "T2". Index 4 is last,
                    // differs, and gets "5".
                    for (int ldr = 0; ldr < topPoints.Count(); ldr++) {
                        // The last entry has no successor, so it can only join a running tie or
                        // take its position number.
                        if (ldr+1 < topPoints.Count()) {
                            if (topPoints[ldr].stat == currentStat) {
                                topPoints[ldr].rank = tieRank;
                            } else if (topPoints[ldr].stat == topPoints[ldr + 1].stat) {
                                currentStat = topPoints[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topPoints[ldr].rank = tieRank;
                            } else {
                                topPoints[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topPoints[ldr].stat == currentStat) {
                                topPoints[ldr].rank = tieRank;
                            } else {
                                topPoints[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    // The topic name is the upper-cased feed alias from m_tricodes plus the
                    // category, for example "ABC Points Leaders".
                    this.WriteTeamLeaders(string.Format("{0} Points Leaders", this.m_tricodes[teamID]), topPoints);

                    // The goals, assists, plus-minus, game-winning and power-play lists repeat the
                    // points steps, each with its own sort key and stat text.
                    var teamGoals = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.goals descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.goals.ToString() };
                    var topGoals = teamGoals.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topGoals.Count(); ldr++) {
                        if (ldr + 1 < topGoals.Count()) {
                            if (topGoals[ldr].stat == currentStat) {
                                topGoals[ldr].rank = tieRank;
                            } else if (topGoals[ldr].stat == topGoals[ldr + 1].stat) {
                                currentStat = topGoals[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topGoals[ldr].rank = tieRank;
                            } else {
                                topGoals[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topGoals[ldr].stat == currentStat) {
                                topGoals[ldr].rank = tieRank;
                            } else {
                                topGoals[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Goals Leaders", this.m_tricodes[teamID]), topGoals);

                    var teamAssists = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.assists descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.assists.ToString() };
                    var topAssists = teamAssists.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topAssists.Count(); ldr++) {
                        if (ldr + 1 < topAssists.Count()) {
                            if (topAssists[ldr].stat == currentStat) {
                                topAssists[ldr].rank = tieRank;
                            } else if (topAssists[ldr].stat == topAssists[ldr + 1].stat) {
                                currentStat = topAssists[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topAssists[ldr].rank = tieRank;
                            } else {
                                topAssists[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topAssists[ldr].stat == currentStat) {
                                topAssists[ldr].rank = tieRank;
                            } else {
                                topAssists[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Assists Leaders", this.m_tricodes[teamID]), topAssists);

                    // Sorted on the int, then formatted. Positive values get a plus sign, so 4
                    // becomes "+4", while 0 and negative values keep their own text.
                    var teamPlusMinus = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.plusMinus descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.plusMinus <= 0 ? player.plusMinus.ToString() : "+" + player.plusMinus.ToString() };
                    var topPlusMinus = teamPlusMinus.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topPlusMinus.Count(); ldr++) {
                        if (ldr + 1 < topPlusMinus.Count()) {
                            if (topPlusMinus[ldr].stat == currentStat) {
                                topPlusMinus[ldr].rank = tieRank;
                            } else if (topPlusMinus[ldr].stat == topPlusMinus[ldr + 1].stat) {
                                currentStat = topPlusMinus[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topPlusMinus[ldr].rank = tieRank;
                            } else {
                                topPlusMinus[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topPlusMinus[ldr].stat == currentStat) {
                                topPlusMinus[ldr].rank = tieRank;
                            } else {
                                topPlusMinus[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} +/- Leaders", this.m_tricodes[teamID]), topPlusMinus);

                    var teamGWG = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.gameWinningGoals descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.gameWinningGoals.ToString() };
                    var topGWG = teamGWG.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topGWG.Count(); ldr++) {
                        if (ldr + 1 < topGWG.Count()) {
                            if (topGWG[ldr].stat == currentStat) {
                                topGWG[ldr].rank = tieRank;
                            } else if (topGWG[ldr].stat == topGWG[ldr + 1].stat) {
                                currentStat = topGWG[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topGWG[ldr].rank = tieRank;
                            } else {
                                topGWG[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topGWG[ldr].stat == currentStat) {
                                topGWG[ldr].rank = tieRank;
                            } else {
                                topGWG[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Game Winning Goals Leaders", this.m_tricodes[teamID]), topGWG);

                    var teamPPG = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.powerPlayGoals descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.powerPlayGoals.ToString() };
                    var topPPG = teamPPG.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topPPG.Count(); ldr++) {
                        if (ldr + 1 < topPPG.Count()) {
                            if (topPPG[ldr].stat == currentStat) {
                                topPPG[ldr].rank = tieRank;
                            } else if (topPPG[ldr].stat == topPPG[ldr + 1].stat) {
                                currentStat = topPPG[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topPPG[ldr].rank = tieRank;
                            } else {
                                topPPG[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topPPG[ldr].stat == currentStat) {
                                topPPG[ldr].rank = tieRank;
                            } else {
                                topPPG[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Power Play Goals Leaders", this.m_tricodes[teamID]), topPPG);

                    // Goalies only, ordered ascending by the gaa text as given in the feed rather
                    // than by its number. The same tie ranking then applies to that text.
                    var teamGaa = from player in currentTeamLeaders where (player.isGoalie == true) orderby player.gaa select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.gaa };
                    var topGaa = teamGaa.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topGaa.Count(); ldr++) {
                        if (ldr + 1 < topGaa.Count()) {
                            if (topGaa[ldr].stat == currentStat) {
                                topGaa[ldr].rank = tieRank;
                            } else if (topGaa[ldr].stat == topGaa[ldr + 1].stat) {
                                currentStat = topGaa[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topGaa[ldr].rank = tieRank;
                            } else {
                                topGaa[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topGaa[ldr].stat == currentStat) {
                                topGaa[ldr].rank = tieRank;
                            } else {
                                topGaa[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    // Written even when the team has no goalie, which leaves that topic with no
                    // stories. The same holds for any empty list.
                    this.WriteTeamLeaders(string.Format("{0} GAA Leaders", this.m_tricodes[teamID]), topGaa);
                }
                // One COMMIT covers every team and category written in this pass.
                this.m_dbCommand.CommandText = "COMMIT";
                this.m_dbCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                this.DBRollback();
            }
        }
        /// <summary>
        /// Playoff counterpart of ReadTeamLeaders. It runs the same steps on PLAYER_STATS_PLAYOFFS
        /// with its own last-write time and writes to topics with "Playoffs" in the name, for
        /// example "ABC Playoffs Points Leaders", so the regular season topics are untouched.
        /// </summary>
        private void ReadPlayoffTeamLeaders() {
            try {
                DateTime xWrite = this.m_ftp.GetFileModificationTime(Datafeed.PLAYER_STATS_PLAYOFFS).Value;
                if (xWrite == this.m_playoffTeamLeadersLastWrite) {
                    return;
                }

                FTPStream xmlStream = this.m_ftp.GetFile(Datafeed.PLAYER_STATS_PLAYOFFS);
                XDocument xDoc = XDocument.Load(xmlStream);
                xmlStream.Close();

                this.m_playoffTeamLeadersLastWrite = this.m_ftp.GetFileModificationTime(Datafeed.PLAYER_STATS_PLAYOFFS).Value;

                ErrorLog.Log("Reading " + Datafeed.PLAYER_STATS_PLAYOFFS);

                this.m_dbCommand.CommandText = "BEGIN";
                this.m_dbCommand.ExecuteNonQuery();

                // Teams come from m_tricodes, built from the team info file, not from the playoff
                // file. Teams absent from the playoff file are skipped by the Count check below.
                foreach (int teamID in this.m_tricodes.Keys) {
                    List<TeamPlayer> currentTeamLeaders = new List<TeamPlayer>();
                    var players = from item in xDoc.Descendants("nhl-player-splits")
                                  where (int)item.Element("team-code").Attribute("id") == teamID
                                  select new {
                                      id = (int)item.Element("player-code").Attribute("global-id"),
                                      fname = (string)item.Element("name").Attribute("first-name"),
                                      lname = (string)item.Element("name").Attribute("last-name"),
                                      position = (string)item.Element("player-position").Attribute("position"),
                                      jerseyNumber = (int)item.Element("player-number").Attribute("number"),
                                      gp = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("games").Attribute("games"),
                                      goals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("goals").Attribute("goals"),
                                      assists = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("assists").Attribute("assists"),
                                      plusminus = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("plus-minus").Attribute("ratio"),
                                      gameWinningGoals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("game-winning-goals").Attribute("goals"),
                                      powerPlayGoals = (int)item.Element("nhl-player-split").Element("nhl-player-split-skater").Element("power-play-goals").Attribute("goals"),
                                      goalieStats = item.Element("nhl-player-split").Element("nhl-player-split-goalie")
                                  };
                    if (players.Count() == 0) {
                        continue;
                    }
                    foreach (var player in players) {
                        TeamPlayer currentLeader = new TeamPlayer();
                        currentLeader.id = player.id;
                        currentLeader.fname = player.fname;
                        currentLeader.lname = player.lname;
                        currentLeader.jerseyNumber = player.jerseyNumber;
                        currentLeader.position = player.position;
                        if (player.goalieStats != null) {
                            currentLeader.isGoalie = true;
                            currentLeader.gp = player.gp;
                            currentLeader.gaa = (string)player.goalieStats.Element("goals-against-average").Attribute("average");
                            currentLeader.savePercentage = (string)player.goalieStats.Element("save-percentage").Attribute("percentage");

                        } else {
                            currentLeader.goals = player.goals;
                            currentLeader.assists = player.assists;
                            currentLeader.points = currentLeader.goals + currentLeader.assists;
                            currentLeader.plusMinus = player.plusminus;
                            currentLeader.gameWinningGoals = player.gameWinningGoals;
                            currentLeader.powerPlayGoals = player.powerPlayGoals;
                        }
                        currentTeamLeaders.Add(currentLeader);
                    }

                    // Same top-10 cut and tie ranking as in ReadTeamLeaders, including the trace
                    // shown there.
                    var teamPoints = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.points descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.points.ToString() };
                    var topPoints = teamPoints.Take(10).ToList();
                    string tieRank = string.Empty;
                    string currentStat = string.Empty;
                    for (int ldr = 0; ldr < topPoints.Count(); ldr++) {
                        if (ldr + 1 < topPoints.Count()) {
                            if (topPoints[ldr].stat == currentStat) {
                                topPoints[ldr].rank = tieRank;
                            } else if (topPoints[ldr].stat == topPoints[ldr + 1].stat) {
                                currentStat = topPoints[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topPoints[ldr].rank = tieRank;
                            } else {
                                topPoints[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topPoints[ldr].stat == currentStat) {
                                topPoints[ldr].rank = tieRank;
                            } else {
                                topPoints[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Playoffs Points Leaders", this.m_tricodes[teamID]), topPoints);

                    var teamGoals = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.goals descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.goals.ToString() };
                    var topGoals = teamGoals.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topGoals.Count(); ldr++) {
                        if (ldr + 1 < topGoals.Count()) {
                            if (topGoals[ldr].stat == currentStat) {
                                topGoals[ldr].rank = tieRank;
                            } else if (topGoals[ldr].stat == topGoals[ldr + 1].stat) {
                                currentStat = topGoals[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topGoals[ldr].rank = tieRank;
                            } else {
                                topGoals[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topGoals[ldr].stat == currentStat) {
                                topGoals[ldr].rank = tieRank;
                            } else {
                                topGoals[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Playoffs Goals Leaders", this.m_tricodes[teamID]), topGoals);

                    var teamAssists = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.assists descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.assists.ToString() };
                    var topAssists = teamAssists.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topAssists.Count(); ldr++) {
                        if (ldr + 1 < topAssists.Count()) {
                            if (topAssists[ldr].stat == currentStat) {
                                topAssists[ldr].rank = tieRank;
                            } else if (topAssists[ldr].stat == topAssists[ldr + 1].stat) {
                                currentStat = topAssists[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topAssists[ldr].rank = tieRank;
                            } else {
                                topAssists[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topAssists[ldr].stat == currentStat) {
                                topAssists[ldr].rank = tieRank;
                            } else {
                                topAssists[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Playoffs Assists Leaders", this.m_tricodes[teamID]), topAssists);

                    var teamPlusMinus = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.plusMinus descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.plusMinus <= 0 ? player.plusMinus.ToString() : "+" + player.plusMinus.ToString() };
                    var topPlusMinus = teamPlusMinus.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topPlusMinus.Count(); ldr++) {
                        if (ldr + 1 < topPlusMinus.Count()) {
                            if (topPlusMinus[ldr].stat == currentStat) {
                                topPlusMinus[ldr].rank = tieRank;
                            } else if (topPlusMinus[ldr].stat == topPlusMinus[ldr + 1].stat) {
                                currentStat = topPlusMinus[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topPlusMinus[ldr].rank = tieRank;
                            } else {
                                topPlusMinus[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topPlusMinus[ldr].stat == currentStat) {
                                topPlusMinus[ldr].rank = tieRank;
                            } else {
                                topPlusMinus[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Playoffs +/- Leaders", this.m_tricodes[teamID]), topPlusMinus);

                    var teamGWG = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.gameWinningGoals descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.gameWinningGoals.ToString() };
                    var topGWG = teamGWG.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topGWG.Count(); ldr++) {
                        if (ldr + 1 < topGWG.Count()) {
                            if (topGWG[ldr].stat == currentStat) {
                                topGWG[ldr].rank = tieRank;
                            } else if (topGWG[ldr].stat == topGWG[ldr + 1].stat) {
                                currentStat = topGWG[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topGWG[ldr].rank = tieRank;
                            } else {
                                topGWG[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topGWG[ldr].stat == currentStat) {
                                topGWG[ldr].rank = tieRank;
                            } else {
                                topGWG[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Playoffs Game Winning Goals Leaders", this.m_tricodes[teamID]), topGWG);

                    var teamPPG = from player in currentTeamLeaders where (player.isGoalie == false) orderby player.powerPlayGoals descending select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.powerPlayGoals.ToString() };
                    var topPPG = teamPPG.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topPPG.Count(); ldr++) {
                        if (ldr + 1 < topPPG.Count()) {
                            if (topPPG[ldr].stat == currentStat) {
                                topPPG[ldr].rank = tieRank;
                            } else if (topPPG[ldr].stat == topPPG[ldr + 1].stat) {
                                currentStat = topPPG[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topPPG[ldr].rank = tieRank;
                            } else {
                                topPPG[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topPPG[ldr].stat == currentStat) {
                                topPPG[ldr].rank = tieRank;
                            } else {
                                topPPG[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Playoffs Power Play Goals Leaders", this.m_tricodes[teamID]), topPPG);

                    // Goalie list sorted ascending by the gaa text, as in the season version.
                    var teamGaa = from player in currentTeamLeaders where (player.isGoalie == true) orderby player.gaa select new TeamLeader { name = player.fname[0] + ". " + player.lname, stat = player.gaa };
                    var topGaa = teamGaa.Take(10).ToList();
                    tieRank = string.Empty;
                    currentStat = string.Empty;

                    for (int ldr = 0; ldr < topGaa.Count(); ldr++) {
                        if (ldr + 1 < topGaa.Count()) {
                            if (topGaa[ldr].stat == currentStat) {
                                topGaa[ldr].rank = tieRank;
                            } else if (topGaa[ldr].stat == topGaa[ldr + 1].stat) {
                                currentStat = topGaa[ldr].stat;
                                tieRank = string.Format("T{0}", ldr + 1);
                                topGaa[ldr].rank = tieRank;
                            } else {
                                topGaa[ldr].rank = (ldr + 1).ToString();
                            }
                        } else {
                            if (topGaa[ldr].stat == currentStat) {
                                topGaa[ldr].rank = tieRank;
                            } else {
                                topGaa[ldr].rank = (ldr + 1).ToString();
                            }
                        }
                    }
                    this.WriteTeamLeaders(string.Format("{0} Playoffs GAA Leaders", this.m_tricodes[teamID]), topGaa);
                }
                // A failure inside WriteTeamLeaders does not reach the catch below, because
                // WriteTeamLeaders logs its own errors, so the other categories are still
                // committed.
                this.m_dbCommand.CommandText = "COMMIT";
                this.m_dbCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                this.DBRollback();
            }
        }        
        /// <summary>
        /// Replaces the contents of the story topic named category with one story per leader, in
        /// list order. If the topic is found by exact name, all its stories are deleted first;
        /// otherwise it is created. Each story carries rank, name and stat tags. It runs inside the
        /// caller's transaction and catches its own errors, so a failure leaves this topic partly
        /// written while the caller goes on and commits.
        /// </summary>
        private void WriteTeamLeaders(string category, List<TeamLeader> players) {
            try {
                // Parameterized, because the name carries the team code and category text.
                this.SetQuery("SELECT id FROM story_topic WHERE name=@p0", category);
                int topicID;
                MySqlDataReader reader = this.m_dbCommand.ExecuteReader();
                if (reader.HasRows) {
                    // Only the first matching topic row is read; another topic with the same name
                    // is not touched.
                    reader.Read();
                    topicID = reader.GetInt32(0);
                    reader.Close();

                    // Old leaders are removed before the new ones go in, so an empty list leaves
                    // the topic empty.
                    this.m_dbCommand.CommandText = string.Format("DELETE FROM story WHERE topicID = {0}", topicID);
                    this.m_dbCommand.ExecuteNonQuery();
                } else {
                    reader.Close();

                    // @p0 appears twice, so name and broadcastName get the same text.
                    this.SetQuery("INSERT INTO story_topic (name, broadcastName) VALUES (@p0, @p0)", category);
                    this.m_dbCommand.ExecuteNonQuery();

                    topicID = (int)this.m_dbCommand.LastInsertedId;
                }
                foreach (TeamLeader ldr in players) {
                    // header is the category and storyText the leader name. output is 1 here,
                    // whereas player cards are created with 0.
                    this.SetQuery("INSERT INTO story (header, storyText, topicID, datafeedChar, output) VALUES (@p0, @p1, @p2, 'Stats', 1)", category, ldr.name, topicID);
                    this.m_dbCommand.ExecuteNonQuery();
                    
                    // The three tags below attach to the story just inserted.
                    int storyID = (int)this.m_dbCommand.LastInsertedId;

                    // rank is stored as text such as "T2", even though the tag type is 'number'.
                    this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'rank', @p1, 'number')", storyID, ldr.rank);
                    this.m_dbCommand.ExecuteNonQuery();
                    this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'name', @p1, 'text')", storyID, ldr.name);
                    this.m_dbCommand.ExecuteNonQuery();
                    this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'stat', @p1, 'number')", storyID, ldr.stat);
                    this.m_dbCommand.ExecuteNonQuery();
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Writes the league leader topics from the leaders file. For each category whose id the
        /// switch accepts, up to 15 entries are collected, and the matching "NHL ... Leaders" topic
        /// is emptied and refilled with one story per entry. Each story carries rank, name, team
        /// and stat tags. Categories with other ids are ignored, and all writes share one
        /// BEGIN/COMMIT.
        /// </summary>
        private void ReadLeagueLeaders() {
            try {
                // Read against m_leadersLastWrite. An unchanged file skips the whole method,
                // including BEGIN.
                DateTime xWrite = this.m_ftp.GetFileModificationTime(Datafeed.LEADERS).Value;
                if (xWrite == this.m_leadersLastWrite) {
                    return;
                }

                FTPStream xmlStream = this.m_ftp.GetFile(Datafeed.LEADERS);
                XDocument xDoc = XDocument.Load(xmlStream);
                xmlStream.Close();

                this.m_leadersLastWrite = this.m_ftp.GetFileModificationTime(Datafeed.LEADERS).Value;

                ErrorLog.Log("Reading " + Datafeed.LEADERS);

                this.m_dbCommand.CommandText = "BEGIN";
                this.m_dbCommand.ExecuteNonQuery();
                // Categories are processed in file order, and each one replaces its own topic.
                foreach (XElement category in xDoc.Descendants("category")) {
                    List<Player> players = new List<Player>();
                    int id = 0;
                    // Only ids 1, 2, 3, 5, 8, 10 and 23 keep a non-zero id; every other id leaves
                    // 0, and that category is skipped. The switch further down maps these ids to
                    // topic names. A category without an id attribute makes the cast throw.
                    switch ((int)category.Attribute("id")) {
                        case 1:     id = (int)category.Attribute("id");     break;
                        case 2:     id = (int)category.Attribute("id");     break;
                        case 3:     id = (int)category.Attribute("id");     break;
                        case 5:     id = (int)category.Attribute("id");     break;
                        case 8:     id = (int)category.Attribute("id");     break;
                        case 10:    id = (int)category.Attribute("id");     break;
                        case 23:    id = (int)category.Attribute("id");     break;
                    }
                    if (id != 0) {
                        // count starts at 1 and rises after each accepted entry, so the loop stops
                        // at 15 entries: after the 15th, count becomes 16 and the loop breaks.
                        int count = 1;
                        // Descendants also yields the ranking elements nested in each entry. The
                        // attribute check below admits only elements without a ranking attribute
                        // of their own, so only the outer entries are read.
                        foreach (XElement rankee in category.Descendants("ranking")) {
                            Player player = new Player();
                            if (rankee.Attribute("ranking") == null) {
                                // The tie attribute is required; a missing one makes the bool cast
                                // throw.
                                player.tie = (bool)rankee.Element("ranking").Attribute("tie");
                                player.rank = (string)rankee.Element("ranking").Attribute("ranking");
                                if (player.tie) {
                                    // For example, ranking "4" with tie true becomes "T4".
                                    player.rank = "T" + player.rank;
                                }
                                player.fname = (string)rankee.Element("name").Attribute("first-name");
                                player.lname = (string)rankee.Element("name").Attribute("last-name");
                                player.stat = (string)rankee.Element("stat").Attribute("stat");
                                // A team id not in m_teamTricodes throws and sends the whole pass
                                // to the catch below, which rolls back this file's writes.
                                player.team = this.m_teamTricodes[(int)rankee.Element("team-code").Attribute("id")];
                                players.Add(player);

                                if (++count > 15) {
                                    break;
                                }
                            }
                        }

                        // categoryTopic always gets a name here, since only the seven ids accepted
                        // by the first switch reach this point.
                        int categoryTopicID = 0;
                        string categoryTopic = string.Empty;
                        switch (id) {
                            case 1:
                                categoryTopic = "NHL Goals Leaders";
                                break;
                            case 2:
                                categoryTopic = "NHL Assists Leaders";
                                break;
                            case 3:
                                categoryTopic = "NHL Points Leaders";
                                break;
                            case 5:
                                categoryTopic = "NHL Power Play Leaders";
                                break;
                            case 8:
                                categoryTopic = "NHL Game Winning Goals Leaders";
                                break;
                            case 10:
                                categoryTopic = "NHL +/- Leaders";
                                break;
                            case 23:
                                categoryTopic = "NHL GAA Leaders";
                                break;
                        }
                        // The topic is found by exact name. Its stories are deleted, or the topic
                        // is created, before the new entries are written.
                        this.m_dbCommand.CommandText = string.Format("SELECT id FROM story_topic WHERE name='{0}'", categoryTopic);
                        MySqlDataReader leads = this.m_dbCommand.ExecuteReader();
                        if (leads.HasRows) {
                            leads.Read();
                            categoryTopicID = leads.GetInt32(0);
                            // Closed on both branches before the next statement on the shared
                            // command.
                            leads.Close();

                            this.m_dbCommand.CommandText = string.Format("DELETE FROM story WHERE topicID = {0}", categoryTopicID);
                            this.m_dbCommand.ExecuteNonQuery();
                        } else {
                            leads.Close();
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_topic (name, broadcastName) VALUES ('{0}', '{0}')", categoryTopic);
                            this.m_dbCommand.ExecuteNonQuery();

                            categoryTopicID = (int)this.m_dbCommand.LastInsertedId;
                        }

                        foreach (Player player in players) {
                            // header is the full name and storyText the topic name. The name tag
                            // below holds the short form "A. Lastname".
                            this.SetQuery("INSERT INTO story (header, storyText, topicID, datafeedChar, output) VALUES (@p0, @p1, @p2, 'Stats', 1)", player.fname + " " + player.lname, categoryTopic, categoryTopicID);
                            this.m_dbCommand.ExecuteNonQuery();

                            int storyID = (int)this.m_dbCommand.LastInsertedId;

                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'rank', @p1, 'number')", storyID, player.rank);
                            this.m_dbCommand.ExecuteNonQuery();

                            // An empty first name makes fname[0] throw, which rolls back the pass.
                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'name', @p1, 'text')", storyID, player.fname[0] + ". " + player.lname);
                            this.m_dbCommand.ExecuteNonQuery();

                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'team', @p1, 'text')", storyID, player.team);
                            this.m_dbCommand.ExecuteNonQuery();

                            // Category 10 is the one written to the "+/-" topic. Its stat text is
                            // prefixed with '+' before it is stored.
                            if (id == 10) {
                                player.stat = '+' + player.stat;
                            }
                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'stat', @p1, 'number')", storyID, player.stat);
                            this.m_dbCommand.ExecuteNonQuery();
                        }
                    }
                }
                // Committed once, after all categories.
                this.m_dbCommand.CommandText = "COMMIT";
                this.m_dbCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                this.DBRollback();
            }
        }
        /// <summary>
        /// Playoff counterpart of ReadLeagueLeaders. It uses the same category ids, 15-entry limit
        /// and tag layout, reads LEADERS_PLAYOFFS against its own last-write time, and writes to
        /// topics named "NHL Playoffs ... Leaders".
        /// </summary>
        private void ReadPlayoffLeaders() {
            try {
                DateTime xWrite = this.m_ftp.GetFileModificationTime(Datafeed.LEADERS_PLAYOFFS).Value;
                if (xWrite == this.m_playoffLeadersLastWrite) {
                    return;
                }

                FTPStream xmlStream = this.m_ftp.GetFile(Datafeed.LEADERS_PLAYOFFS);
                XDocument xDoc = XDocument.Load(xmlStream);
                xmlStream.Close();

                this.m_playoffLeadersLastWrite = this.m_ftp.GetFileModificationTime(Datafeed.LEADERS_PLAYOFFS).Value;

                ErrorLog.Log("Reading " + Datafeed.LEADERS_PLAYOFFS);

                this.m_dbCommand.CommandText = "BEGIN";
                this.m_dbCommand.ExecuteNonQuery();
                foreach (XElement category in xDoc.Descendants("category")) {
                    List<Player> players = new List<Player>();
                    int id = 0;
                    switch ((int)category.Attribute("id")) {
                        case 1:     id = (int)category.Attribute("id");     break;
                        case 2:     id = (int)category.Attribute("id");     break;
                        case 3:     id = (int)category.Attribute("id");     break;
                        case 5:     id = (int)category.Attribute("id");     break;
                        case 8:     id = (int)category.Attribute("id");     break;
                        case 10:    id = (int)category.Attribute("id");     break;
                        case 23:    id = (int)category.Attribute("id");     break;
                    }
                    if (id != 0) {
                        int count = 1;
                        foreach (XElement rankee in category.Descendants("ranking")) {
                            Player player = new Player();
                            if (rankee.Attribute("ranking") == null) {
                                player.tie = (bool)rankee.Element("ranking").Attribute("tie");
                                player.rank = (string)rankee.Element("ranking").Attribute("ranking");
                                if (player.tie) {
                                    player.rank = "T" + player.rank;
                                }
                                player.fname = (string)rankee.Element("name").Attribute("first-name");
                                player.lname = (string)rankee.Element("name").Attribute("last-name");
                                player.stat = (string)rankee.Element("stat").Attribute("stat");
                                player.team = this.m_teamTricodes[(int)rankee.Element("team-code").Attribute("id")];
                                players.Add(player);

                                if (++count > 15) {
                                    break;
                                }
                            }
                        }

                        int categoryTopicID = 0;
                        string categoryTopic = string.Empty;
                        switch (id) {
                            case 1:
                                categoryTopic = "NHL Playoffs Goals Leaders";
                                break;
                            case 2:
                                categoryTopic = "NHL Playoffs Assists Leaders";
                                break;
                            case 3:
                                categoryTopic = "NHL Playoffs Points Leaders";
                                break;
                            case 5:
                                categoryTopic = "NHL Playoffs Power Play Leaders";
                                break;
                            case 8:
                                categoryTopic = "NHL Playoffs Game Winning Goals Leaders";
                                break;
                            case 10:
                                categoryTopic = "NHL Playoffs +/- Leaders";
                                break;
                            case 23:
                                categoryTopic = "NHL Playoffs GAA Leaders";
                                break;
                        }
                        this.m_dbCommand.CommandText = string.Format("SELECT id FROM story_topic WHERE name='{0}'", categoryTopic);
                        MySqlDataReader leads = this.m_dbCommand.ExecuteReader();
                        if (leads.HasRows) {
                            leads.Read();
                            categoryTopicID = leads.GetInt32(0);
                            leads.Close();

                            this.m_dbCommand.CommandText = string.Format("DELETE FROM story WHERE topicID = {0}", categoryTopicID);
                            this.m_dbCommand.ExecuteNonQuery();
                        } else {
                            leads.Close();
                            this.m_dbCommand.CommandText = string.Format("INSERT INTO story_topic (name, broadcastName) VALUES ('{0}', '{0}')", categoryTopic);
                            this.m_dbCommand.ExecuteNonQuery();

                            categoryTopicID = (int)this.m_dbCommand.LastInsertedId;
                        }

                        foreach (Player player in players) {
                            this.SetQuery("INSERT INTO story (header, storyText, topicID, datafeedChar, output) VALUES (@p0, @p1, @p2, 'Stats', 1)", player.fname + " " + player.lname, categoryTopic, categoryTopicID);
                            this.m_dbCommand.ExecuteNonQuery();

                            int storyID = (int)this.m_dbCommand.LastInsertedId;

                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'rank', @p1, 'number')", storyID, player.rank);
                            this.m_dbCommand.ExecuteNonQuery();

                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'name', @p1, 'text')", storyID, player.fname[0] + ". " + player.lname);
                            this.m_dbCommand.ExecuteNonQuery();

                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'team', @p1, 'text')", storyID, player.team);
                            this.m_dbCommand.ExecuteNonQuery();

                            // Same '+' prefix for category 10 as in the season version.
                            if (id == 10) {
                                player.stat = '+' + player.stat;
                            }
                            this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'stat', @p1, 'number')", storyID, player.stat);
                            this.m_dbCommand.ExecuteNonQuery();
                        }
                    }
                }
                this.m_dbCommand.CommandText = "COMMIT";
                this.m_dbCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                this.DBRollback();
            }
        }
        /// <summary>
        /// Rewrites the standings topics from the standings file. There is one topic per division
        /// ordered by division place, one per conference ordered by points, then fewer games
        /// played, then more wins, and one league topic ordered by league rank. Topic names are the
        /// feed labels plus " Standings", which WriteStanding adds; for example, a division
        /// labelled X gives "X Standings".
        /// </summary>
        private void ReadStandings() {
            FTPStream xmlStream;
            XDocument xDoc;
            try {
                DateTime xWrite = this.m_ftp.GetFileModificationTime(STANDINGS).Value;
                if (xWrite == this.m_standingsLastWrite) {
                    return;
                }

                xmlStream = this.m_ftp.GetFile(Datafeed.STANDINGS);
                xDoc = XDocument.Load(xmlStream);
                xmlStream.Close();

                // BEGIN is sent before the timestamp is stored, the reverse of the order in the
                // leader readers. Everything below, up to COMMIT, is one transaction.
                this.m_dbCommand.CommandText = "BEGIN";
                this.m_dbCommand.ExecuteNonQuery();

                this.m_standingsLastWrite = this.m_ftp.GetFileModificationTime(STANDINGS).Value;

                ErrorLog.Log("Reading " + Datafeed.STANDINGS);

                List<Team> allTeams = new List<Team>();
                // Each team is added to three lists at once: its division, its conference and the
                // whole league.
                foreach (XElement conference in xDoc.Descendants("hockey-nhl-conference-standings")) {
                    string conferenceName = (string)conference.Element("title").Attribute("label");
                    List<Team> allConferenceTeams = new List<Team>();
                    foreach (XElement division in conference.Descendants("hockey-nhl-division-standings")) {
                        List<Team> divisionTeams = new List<Team>();
                        string divisionName = (string)division.Element("title").Attribute("label");                            
                        foreach (XElement teamStanding in division.Descendants("hockey-nhl-team-standings")) {
                            Team team = new Team();
                            team.conference = conferenceName;
                            team.division = divisionName;
                            team.id = (int)teamStanding.Element("team-code").Attribute("id");
                            team.gp = (int)teamStanding.Element("games-played").Attribute("games");
                            team.w = (int)teamStanding.Element("wins").Attribute("number");
                            team.l = (int)teamStanding.Element("losses").Attribute("number");
                            team.otl = (int)teamStanding.Element("overtime-losses").Attribute("number");
                            team.pts = (int)teamStanding.Element("team-points").Attribute("number");
                            // league-rank, the conference ranking and place are read only for
                            // sorting and are not written.
                            team.leagueRank = (int)teamStanding.Element("league-rank").Attribute("rank");
                            team.conferenceRank = (int)teamStanding.Element("hockey-nhl-conference-ranking").Attribute("ranking");
                            team.divisionRank = (int)teamStanding.Element("place").Attribute("place");
                            divisionTeams.Add(team);
                            allConferenceTeams.Add(team);
                            allTeams.Add(team);
                        }

                        // Deferred: the tricode lookup runs when WriteStanding enumerates the
                        // query, inside WriteStanding's own try. A feed id missing from
                        // m_teamTricodes is therefore logged there, after the topic's old stories
                        // were deleted and the teams before it inserted, and the pass still
                        // commits.
                        var divTeams = from item in divisionTeams
                                       orderby item.divisionRank
                                       select new Team {
                                           tricode = this.m_teamTricodes[item.id],
                                           gp = item.gp,
                                           w = item.w,
                                           l = item.l,
                                           otl = item.otl,
                                           pts = item.pts
                                       };
                        this.WriteStanding(divisionName, divTeams);
                    }

                    // The conference order is computed here, not read from the feed: points
                    // descending, then games played ascending, then wins descending. For example,
                    // of two teams on 50 points, the one with 40 games is listed before the one
                    // with 41.
                    var confTeams = from item in allConferenceTeams
                                    orderby item.pts descending, item.gp, item.w descending
                                    select new Team {
                                        tricode = this.m_teamTricodes[item.id],
                                        gp = item.gp,
                                        w = item.w,
                                        l = item.l,
                                        otl = item.otl,
                                        pts = item.pts
                                    };
                    this.WriteStanding(conferenceName, confTeams);

                }

                // The league order uses the feed's league-rank, ascending.
                var leagueTeams = from item in allTeams
                                  orderby item.leagueRank
                                  select new Team {
                                      tricode = this.m_teamTricodes[item.id],
                                      gp = item.gp,
                                      w = item.w,
                                      l = item.l,
                                      otl = item.otl,
                                      pts = item.pts
                                  };
                // "League" becomes the topic "League Standings".
                this.WriteStanding("League", leagueTeams);

                this.m_dbCommand.CommandText = "COMMIT";
                this.m_dbCommand.ExecuteNonQuery();

            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                this.DBRollback();
            }
        }
        /// <summary>
        /// Replaces the stories of the topic title + " Standings" with one story per team, in the
        /// order the sequence yields them. No rank tag is stored, so that order shows only in the
        /// order of the inserts. Each story has team, gp, w, l, otl and pts tags. Errors are logged
        /// here and do not reach the caller's rollback.
        /// </summary>
        private void WriteStanding(string title, IEnumerable<Team> teams) {
            title = title + " Standings";
            MySqlDataReader reader = null;
            int topicID = 0;
            try {
                this.SetQuery("SELECT id FROM story_topic WHERE name=@p0", title);
                reader = this.m_dbCommand.ExecuteReader();
                if (reader.HasRows) {
                    reader.Read();
                    topicID = reader.GetInt32(0);
                    reader.Close();

                    this.m_dbCommand.CommandText = string.Format("DELETE FROM story WHERE topicID = {0}", topicID);
                    this.m_dbCommand.ExecuteNonQuery();
                } else {
                    reader.Close();

                    this.SetQuery("INSERT INTO story_topic (name, broadcastName) VALUES (@p0, @p0)", title);
                    this.m_dbCommand.ExecuteNonQuery();

                    topicID = (int)this.m_dbCommand.LastInsertedId;
                }

                foreach (var team in teams) {
                    // header is the topic name and storyText the team code.
                    this.SetQuery("INSERT INTO story (header, storyText, topicID, datafeedChar, output) VALUES (@p0, @p1, @p2, 'Stats', 1)", title, team.tricode, topicID);
                    this.m_dbCommand.ExecuteNonQuery();

                    int storyID = (int)this.m_dbCommand.LastInsertedId;

                    this.SetQuery("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES (@p0, 'team', @p1, 'text')", storyID, team.tricode);
                    this.m_dbCommand.ExecuteNonQuery();
                    this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'gp', '{1}', 'number')", storyID, team.gp);
                    this.m_dbCommand.ExecuteNonQuery();
                    this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'w', '{1}', 'number')", storyID, team.w);
                    this.m_dbCommand.ExecuteNonQuery();
                    this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'l', '{1}', 'number')", storyID, team.l);
                    this.m_dbCommand.ExecuteNonQuery();
                    this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'otl', '{1}', 'number')", storyID, team.otl);
                    this.m_dbCommand.ExecuteNonQuery();
                    this.m_dbCommand.CommandText = string.Format("INSERT INTO story_tag (storyID, `key`, `value`, `type`) VALUES ({0}, 'pts', '{1}', 'number')", storyID, team.pts);
                    this.m_dbCommand.ExecuteNonQuery();
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Refreshes the tracked game list from the live scores file, then reads boxscores for
        /// games in progress or finished. The second step runs even when the live file was
        /// unchanged, since the game states remain from earlier calls.
        /// </summary>
        private void ReadBoxscores() {
            this.InitGames();
            this.ReadGames();
        }
        /// <summary>
        /// Updates m_games from the live scores file. When nothing is tracked, or the first game
        /// code differs from the first tracked one, the list is cleared and rebuilt with the feed
        /// codes and team ids, and m_playoffs is reset. Otherwise the existing entries and their
        /// boxscore progress are kept. In both cases, each entry's pre-game and final flags are
        /// refreshed by position.
        /// </summary>
        private void InitGames() {
            FTPStream xmlStream;
            XElement xRoot;
            try {
                DateTime xWrite = this.m_ftp.GetFileModificationTime(LIVE_SCORES).Value;
                if (xWrite == this.m_liveScoresLastWrite) {
                    return;
                }

                xmlStream = this.m_ftp.GetFile(Datafeed.LIVE_SCORES);
                xRoot = XElement.Load(xmlStream);
                xmlStream.Close();

                this.m_liveScoresLastWrite = this.m_ftp.GetFileModificationTime(LIVE_SCORES).Value;

                ErrorLog.Log("Reading " + Datafeed.LIVE_SCORES);

                // Set only while looking at the first game, and it then applies to every game in
                // the file: true means rebuild, false means reuse the existing list.
                bool gameExists = false;
                int index = 0;
                string gameID;
                foreach (XElement game in xRoot.Descendants("nhl-score")) {
                    gameID = (string)game.Element("gamecode").Attribute("code");
                    if (index == 0) {
                        // Only the first game code is compared. The later games are then matched
                        // to m_games by their position in the file.
                        if (this.m_games.Count > 0 && gameID == this.m_games[0].datafeedID) {
                            gameExists = false;
                        } else {
                            gameExists = true;
                            this.m_games.Clear();
                            this.m_playoffs = ((string)game.Element("gametype").Attribute("type") == "Postseason");
                        }
                    }
                    if (gameExists) {
                        Game myGame = new Game();
                        myGame.datafeedID = gameID;
                        // Team ids are parsed leniently; TryParse leaves 0 when the attribute is
                        // missing or not numeric.
                        int.TryParse((string)game.Element("visiting-team").Element("team-code").Attribute("id"), out myGame.vteamID);
                        int.TryParse((string)game.Element("home-team").Element("team-code").Attribute("id"), out myGame.hteamID);
                        this.m_games.Add(myGame);
                    }
                    // Indexes by position. When the list is reused and the file has more games
                    // than m_games, this index throws, and the catch logs it after the earlier
                    // games were updated.
                    this.m_games[index].isPregame = ((string)game.Element("gamestate").Attribute("status") == "Pre-Game");
                    // Any status other than "Pre-Game" and "Final" leaves both flags false, which
                    // ReadGames treats as a game in progress.
                    this.m_games[index].isFinal = ((string)game.Element("gamestate").Attribute("status") == "Final");
                    index++;
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Loads a boxscore for every tracked game that has started and whose final boxscore has
        /// not been read yet. Finished games use the final boxscore file and are not fetched again
        /// once it loads. Games in progress use the live boxscore file on every call. Each boxscore
        /// is parsed into the game's skaters, goals and goalies, and UpdateDatabase runs if any
        /// game produced data.
        /// </summary>
        private void ReadGames() {
            bool dataExists = false;
            // Shared between iterations; each game assigns it before parsing.
            XElement xRoot = null;
            FTPStream xmlStream;
            for (int i = 0; i < this.m_games.Count; i++) {
                // Pre-game entries and finals already read are skipped, so a finished game is
                // downloaded once when it loads and parses.
                if (!this.m_games[i].isPregame && !this.m_games[i].finalBoxscoreRead) {
                    string fileName = string.Empty;
                    if (this.m_games[i].isFinal) {
                        // The file name is the prefix, a '$' and the game code; for example, code
                        // 123 gives NHL_FINALBOX$123.XML.
                        fileName = string.Format("NHL_FINALBOX${0}.XML", this.m_games[i].datafeedID);

                        try {
                            // The fetch and the parse share one try, so a malformed file is
                            // treated like a missing one.
                            xmlStream = this.m_ftp.GetFile(fileName);
                            xRoot = XElement.Load(xmlStream);
                            xmlStream.Close();

                            // Set before parsing. The catch below clears it again, so a parse
                            // failure is retried on the next call.
                            this.m_games[i].finalBoxscoreRead = true;

                            ErrorLog.Log("Reading " + fileName);
                        } catch {
                            // A missing or unreadable final file skips the game for now, and it is
                            // tried again on the next call.
                            continue;
                        }
                    }
                    // For a final game this is true only when its file loaded just now, because
                    // finals already read are filtered out above.
                    if (this.m_games[i].finalBoxscoreRead) {
                        dataExists = true;
                        this.m_games[i].updateDatabase = true;
                        try {
                            // ReadSkaters must run before ReadScoring. It rebuilds the skater
                            // dictionaries that ReadScoring's UpdateSkaters call and BuildBoxscore
                            // look players up in.
                            foreach (XElement box in xRoot.Descendants("nhl-boxscore")) {
                                this.ReadSkaters(i, box);
                                this.ReadScoring(i, box);
                                this.ReadGoaltenders(i, box);
                            }

                        } catch {
                            // Each of the three readers catches its own errors, so this catch sees
                            // only failures from enumerating the document.
                            this.m_games[i].updateDatabase = false;
                            this.m_games[i].finalBoxscoreRead = false;
                        }
                    } else {
                        // Games in progress use the live boxscore file, for example
                        // NHL_BOXSCORE_GAME$123.XML.
                        fileName = string.Format("NHL_BOXSCORE_GAME${0}.XML", this.m_games[i].datafeedID);

                        try {
                            xmlStream = this.m_ftp.GetFile(fileName);
                            xRoot = XElement.Load(xmlStream);
                            xmlStream.Close();

                            ErrorLog.Log("Reading " + fileName);
                        } catch {
                            // An error fetching or parsing the live file skips the game on this
                            // call, and its updateDatabase keeps its previous value.
                            continue;
                        }
                        try {
                            foreach (XElement box in xRoot.Descendants("nhl-boxscore")) {
                                this.ReadSkaters(i, box);
                                this.ReadScoring(i, box);
                                this.ReadGoaltenders(i, box);
                            }
                            dataExists = true;
                            // Only a game whose boxscore parsed gets updateDatabase set.
                            // UpdateDatabase clears it again when it writes.
                            this.m_games[i].updateDatabase = true;
                        } catch {
                            this.m_games[i].updateDatabase = false;
                        }
                    }
                }

            }
            // UpdateDatabase runs once for all games and picks the ones that are flagged.
            if (dataExists) {
                this.UpdateDatabase();
            }
        }
        /// <summary>
        /// Refreshes the skaters' goal and assist counts through UpdateSkaters, then rebuilds the
        /// game's goal list from period-details. Each goal records its team, period, clock, scorer,
        /// strength, empty-net and penalty-shot flags, its game and season goal numbers, and up to
        /// two assist ids. Errors are logged, and goals parsed before the error stay in the list.
        /// </summary>
        private void ReadScoring(int i, XElement xBoxscore) {
            try {
                this.UpdateSkaters(i, xBoxscore);
                // Cleared so that a reread boxscore replaces, rather than appends to, the goals
                // from the previous read.
                this.m_games[i].goals.Clear();
                int period;
                // A boxscore without period-details throws here, which leaves the goal list empty
                // after the Clear above.
                foreach (XElement periodDetail in xBoxscore.Element("period-details").Descendants("period-detail")) {
                    period = 0;
                    // Periods with a missing, non-numeric or non-positive number are skipped along
                    // with their goals.
                    int.TryParse((string)periodDetail.Attribute("period"), out period);
                    if (periodDetail.Element("goals") != null && period > 0) {
                        foreach (XElement goalDetail in periodDetail.Element("goals").Descendants("goal")) {
                            Goal goal = new Goal();
                            int.TryParse((string)goalDetail.Element("team-code").Attribute("id"), out goal.teamID);
                            goal.period = period;
                            int min = 0, sec = 0;
                            if (int.TryParse((string)goalDetail.Element("time").Attribute("minutes"), out min)) {
                                int.TryParse((string)goalDetail.Element("time").Attribute("seconds"), out sec);
                            }
                            // Seconds are padded to two digits, so 5 minutes 7 seconds gives
                            // "5:07". If the minutes fail to parse, the seconds are not read and
                            // the clock is "0:00".
                            goal.clock = string.Format("{0}:{1:0#}", min, sec);
                            // <goal-strength strength="even or power-play" empty-net="false" penalty-shot="false" />
                            int.TryParse((string)goalDetail.Element("player-code").Attribute("id"), out goal.scorer);
                            // Only the three listed strength texts set a value; any other text
                            // leaves goal.strength as the new Goal left it.
                            switch ((string)goalDetail.Element("goal-strength").Attribute("strength")) {
                                case "even":            goal.strength = Strength.EV;        break;
                                case "power-play":      goal.strength = Strength.PP;        break;
                                case "short-handed":    goal.strength = Strength.SH;        break;
                            }
                            // bool.TryParse accepts "true" or "false" in any case; anything else
                            // leaves false.
                            bool.TryParse((string)goalDetail.Element("goal-strength").Attribute("empty-net"), out goal.emptyNet);
                            bool.TryParse((string)goalDetail.Element("goal-strength").Attribute("penalty-shot"), out goal.penaltyShot);
                            // BuildBoxscore prints both numbers: the game number only when it is
                            // above 1, and the season number in parentheses.
                            int.TryParse((string)goalDetail.Element("goal-number").Attribute("game"), out goal.goalInGame);
                            int.TryParse((string)goalDetail.Element("goal-number").Attribute("season"), out goal.goalsYTD);
                            
                            // The first assist goes to assist1 and any later one to assist2, so
                            // with a third assist the last one listed ends up in assist2. With no
                            // assists, both keep the values the new Goal set.
                            int count = 0;
                            foreach (XElement assist in goalDetail.Element("assists").Descendants("assist")) {
                                if (count == 0) {
                                    int.TryParse((string)assist.Element("player-code").Attribute("id"), out goal.assist1);
                                } else {
                                    int.TryParse((string)assist.Element("player-code").Attribute("id"), out goal.assist2);
                                }
                                count++;
                            }

                            this.m_games[i].goals.Add(goal);
                        }
                    }
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Writes each side's goalie names and total saves into the game. In each goaltenders
        /// block, goalies whose first stint has a numeric sequence are joined by last name with
        /// '/', and their saves are summed. For example, two goalies with 20 and 10 saves give
        /// "Name1/Name2" and 30. A last name already listed is skipped, its saves included.
        /// </summary>
        private void ReadGoaltenders(int i, XElement xBoxscore) {
            string goalies;

            try {
                bool visitor;
                int sequence;
                string name;
                List<string> lastNames;
                int saves, temp;

                foreach (XElement goaltenders in xBoxscore.Descendants("goaltenders")) {
                    // Any team attribute other than "visitors" is treated as the home side.
                    visitor = (string)goaltenders.Attribute("team") == "visitors";
                    goalies = string.Empty;
                    saves = 0;
                    lastNames = new List<string>();

                    /* Only using the last name at the moment "First Last" */
                    foreach (XElement goaltender in goaltenders.Descendants("goaltender")) {
                        sequence = 0;
                        // A goalie without a parseable sequence in the first stint-detail is left
                        // out entirely. A missing stint element throws, which ends the method with
                        // a logged error.
                        if (int.TryParse((string)goaltender.Element("stint-details").Element("stint-detail").Element("goalie-sequence").Attribute("sequence"), out sequence)) {
                            name = (string)goaltender.Element("name").Attribute("last-name");
                            if (!lastNames.Contains(name)) {
                                lastNames.Add(name);
                                if (goalies.Length > 0) {
                                    goalies += "/";
                                }
                                goalies += name;
                                // Unparseable saves add 0.
                                int.TryParse((string)goaltender.Element("saves").Attribute("saves"), out temp);
                                saves += temp;
                            }
                        }
                    }
                    // Assigned even when no goalie qualified, which leaves an empty name and 0
                    // saves.
                    if (visitor) {
                        this.m_games[i].vgoalie = goalies;
                        this.m_games[i].vgoalieSaves = saves;
                    } else {
                        this.m_games[i].hgoalie = goalies;
                        this.m_games[i].hgoalieSaves = saves;
                    }

                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Rebuilds the visitor and home skater dictionaries of a game, keyed by player id, with
        /// first and last names; outputname starts as the last name. Within each team, skaters who
        /// share a last name with a teammate then get the first initial, a period and the last name
        /// with no space, for example "A.Lastname". An id listed twice on one side makes Add throw,
        /// and an empty first name throws too; both are logged and stop the rebuild.
        /// </summary>
        private void ReadSkaters(int i, XElement xBoxscore) {
            try {
                // Cleared first so that players no longer in the boxscore drop out.
                this.m_games[i].vskaters.Clear();
                this.m_games[i].hskaters.Clear();
                bool visitor;
                // Each skaters block covers one side, told apart by its team attribute.
                foreach (XElement skaters  in xBoxscore.Descendants("skaters")) {
                    visitor = (string)skaters.Attribute("team") == "visitors";

                    foreach (XElement skater in skaters.Descendants("skater")) {
                        Skater myskater = new Skater();
                        int id = -1;
                        int.TryParse((string)skater.Element("player-code").Attribute("id"), out id);
                        if (id != -1) {
                            myskater.firstname = (string)skater.Element("name").Attribute("first-name");

                            // outputname is what the boxscore text and the scoring summaries
                            // print.
                            myskater.outputname = myskater.lastname = (string)skater.Element("name").Attribute("last-name");

                            if (visitor) {
                                this.m_games[i].vskaters.Add(id, myskater);
                            } else {
                                this.m_games[i].hskaters.Add(id, myskater);
                            }
                        }
                    }
                }
                /* Deter for identical last names */ 
                foreach (int skater1 in this.m_games[i].vskaters.Keys) {
                    // Every pair of ids is compared, so each teammate sharing the name gets the
                    // initial form.
                    foreach (int skater2 in this.m_games[i].vskaters.Keys) {
                        if (skater1 != skater2 && this.m_games[i].vskaters[skater1].lastname == this.m_games[i].vskaters[skater2].lastname) {
                            this.m_games[i].vskaters[skater1].outputname = this.m_games[i].vskaters[skater1].firstname[0] + "." + this.m_games[i].vskaters[skater1].lastname;
                        }
                    }
                }

                // Same check for the home side.
                foreach (int skater1 in this.m_games[i].hskaters.Keys) {
                    foreach (int skater2 in this.m_games[i].hskaters.Keys) {
                        if (skater1 != skater2 && this.m_games[i].hskaters[skater1].lastname == this.m_games[i].hskaters[skater2].lastname) {
                            this.m_games[i].hskaters[skater1].outputname = this.m_games[i].hskaters[skater1].firstname[0] + "." + this.m_games[i].hskaters[skater1].lastname;
                        }
                    }
                }
            } catch(Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Copies goals and assists from the boxscore onto the skaters ReadSkaters already added,
        /// and sets points to their sum; ReadScoring calls it before reading the goals. A skater id
        /// that ReadSkaters did not add makes the dictionary lookup throw KeyNotFoundException,
        /// which is logged, and the skaters after it keep their previous counts.
        /// </summary>
        private void UpdateSkaters(int i, XElement xBoxscore) {
            try {
                bool visitor;
                int id;
                Skater myskater;
                foreach (XElement skaters in xBoxscore.Descendants("skaters")) {
                    visitor = (string)skaters.Attribute("team") == "visitors";
                    foreach (XElement skater in skaters.Descendants("skater")) {
                        id = -1;
                        int.TryParse((string)skater.Element("player-code").Attribute("id"), out id);
                        if (id != -1) {
                            if (visitor) {
                                myskater = this.m_games[i].vskaters[id];
                            } else {
                                myskater = this.m_games[i].hskaters[id];
                            }
                            if (myskater == null) {
                                return;
                            }

                            // A missing or non-numeric count becomes 0.
                            int.TryParse((string)skater.Element("goals").Attribute("goals"), out myskater.goals);

                            int.TryParse((string)skater.Element("assists").Attribute("assists"), out myskater.assists);

                            myskater.points = myskater.goals + myskater.assists;
                        }
                    }
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
            }
        }
        /// <summary>
        /// Formats each goal, in goal-list order, as two text lines. The first holds the period,
        /// team code, scorer, the game goal number when above 1, and the season total. The second
        /// holds the assisters, or 'unassisted' or 'penalty shot', with the clock and a strength
        /// marker. Any lookup failure logs and returns an empty string; the final Trim drops the
        /// leading newline.
        /// </summary>
        private string BuildBoxscore(Game game) {
            string boxscore = string.Empty;

            try {
                string team;
                string goaler;
                string inGame;
                string txtstrength;
                string assists;
                string period;

                foreach (Goal goal in game.goals) {
                    team = string.Empty;
                    goaler = string.Empty;
                    inGame = string.Empty;
                    // The game goal number is shown only from 2 on, as "2 " ahead of the season
                    // total.
                    if (goal.goalInGame > 1) {
                        inGame = goal.goalInGame.ToString() + " ";
                    }
                    txtstrength = string.Empty;
                    // Only one marker is added. " - PP" and " - SH" are checked before " - EN", so
                    // an empty-net goal with either of those strengths shows that marker instead.
                    if (goal.strength == Strength.PP) {
                        txtstrength = " - PP";
                    } else if (goal.strength == Strength.SH) {
                        txtstrength = " - SH";
                    } else if (goal.emptyNet) {
                        txtstrength = " - EN";
                    }
                    // This default text is used when no assist id is set below, so a penalty shot
                    // without assists reads 'penalty shot'.
                    assists = goal.penaltyShot ? "penalty shot" : "unassisted";
                    period = string.Empty;
                    // Handles periods after the third. In the playoffs each extra period is
                    // numbered, so period 5 gives "OT2". In the regular season, period 4 is "OT"
                    // and later periods leave the label empty.
                    if (goal.period > 3) {
                        if (this.m_playoffs) {
                            period += "OT" + (goal.period - 3);
                        } else if (goal.period == 4) {
                            period = "OT";
                        }
                    } else {
                        period = Utilities.ThIt(goal.period);
                    }

                    // A goal whose team id is not the visitor's is attributed to the home team,
                    // and its players are looked up among the home skaters.
                    if (goal.teamID == game.vteamID) {
                        team = this.m_teamTricodes[game.vteamID];
                        goaler = game.vskaters[goal.scorer].outputname;                        
                        // A non-negative assist1 replaces the default text with the assister
                        // names, joined by ", " when assist2 is also set.
                        if (goal.assist1 >= 0) {
                            assists = game.vskaters[goal.assist1].outputname;
                            if (goal.assist2 >= 0) {
                                assists += ", " + game.vskaters[goal.assist2].outputname;
                            }
                        }
                    } else {
                        team = this.m_teamTricodes[game.hteamID];
                        goaler = game.hskaters[goal.scorer].outputname;

                        if (goal.assist1 >= 0) {
                            assists = game.hskaters[goal.assist1].outputname;
                            if (goal.assist2 >= 0) {
                                assists += ", " + game.hskaters[goal.assist2].outputname;
                            }
                        }
                    }
                    // For example, period label L, team ABC, scorer Lastname, second goal of the
                    // game and 10th of the season give "\nL - ABC: Lastname 2 (10)". Without the
                    // game number it reads "Lastname (10)".
                    boxscore += string.Format("\n{0} - {1}: {2} {3}({4})", period, team, goaler, inGame, goal.goalsYTD);
                    // The second line reads, for example, "(Name1, Name2) 5:07 - PP".
                    boxscore += string.Format("\n({0}) {1}{2}", assists, goal.clock, txtstrength);
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                boxscore = string.Empty;
            }
            return boxscore.Trim();
        }
        /// <summary>
        /// Writes goalie names, saves, the boxscore text and both teams' scoring summaries into
        /// score_tag rows for each game flagged by ReadGames. The score row must already exist for
        /// the feed game code and league; games without one are skipped. The seven score_tag rows
        /// are created empty the first time a score has no 'boxscore' tag, then updated on every
        /// call. This method sends no BEGIN or COMMIT of its own.
        /// </summary>
        private void UpdateDatabase() {
            // The league ID comes only from ReadLeagues or ReadTeams; without it, no game is
            // written.
            if (!this.m_leagueIDs.ContainsKey("NHL")) {
                return;
            }
            int leagueID = this.m_leagueIDs["NHL"];
            for (int i = 0; i < this.m_games.Count; i++) {

                if (!this.m_games[i].isPregame && this.m_games[i].updateDatabase) {
                    // Get score 
                    if (this.m_games[i].id == -1) {
                        try {
                            // The game code and league ID are bound as parameters.
                            this.SetQuery("SELECT id FROM score WHERE datafeedID = @p0 AND leagueID = @p1", this.m_games[i].datafeedID, leagueID);
                            MySqlDataReader reader = this.m_dbCommand.ExecuteReader();
                            if (reader.HasRows) {
                                reader.Read();
                                this.m_games[i].id = reader.GetInt32(0);
                            }
                            reader.Close();
                            if (this.m_games[i].id == -1) {
                                // With no score row yet, updateDatabase stays set, so the game is
                                // retried whenever UpdateDatabase runs again.
                                continue;
                            }
                            // The 'boxscore' tag stands for the whole set: when it exists, none of
                            // the seven rows are inserted.
                            this.m_dbCommand.CommandText = string.Format("SELECT id FROM score_tag WHERE scoreID = \"{0}\" AND `key` = 'boxscore'", this.m_games[i].id);
                            reader = this.m_dbCommand.ExecuteReader();
                            if (reader.HasRows) {
                                reader.Close();
                            } else {
                                reader.Close();

                                this.m_dbCommand.CommandText = string.Format("INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES ({0}, 'vgoalie', '', 'text')", this.m_games[i].id);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES ({0}, 'vsaves', '', 'number')", this.m_games[i].id);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES ({0}, 'hgoalie', '', 'text')", this.m_games[i].id);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES ({0}, 'hsaves', '', 'number')", this.m_games[i].id);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES ({0}, 'boxscore', '', 'text')", this.m_games[i].id);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES ({0}, 'vscoringtotals', '', 'text')", this.m_games[i].id);
                                this.m_dbCommand.ExecuteNonQuery();
                                this.m_dbCommand.CommandText = string.Format("INSERT INTO score_tag (scoreID, `key`, `value`, `type`) VALUES ({0}, 'hscoringtotals', '', 'text')", this.m_games[i].id);
                                this.m_dbCommand.ExecuteNonQuery();
                            }
                        } catch (Exception ex) {
                            ErrorLog.Log(ex.Message);
                        }
                    }

                    // Also reached right after the tags are created, so the first call fills them.
                    if (this.m_games[i].id != -1) {
                        // Cleared before the writes, so a failing update is logged and not retried
                        // until ReadGames flags the game again.
                        this.m_games[i].updateDatabase = false;
                        try {
                            this.SetQuery("UPDATE score_tag SET value = @p0 WHERE scoreID = @p1 AND `key` = 'vgoalie'", this.m_games[i].vgoalie, this.m_games[i].id);
                            this.m_dbCommand.ExecuteNonQuery();

                            // Save counts are formatted into the SQL text as quoted numbers.
                            this.m_dbCommand.CommandText = string.Format("UPDATE score_tag SET value = '{0}' WHERE scoreID = {1} AND `key` = 'vsaves'", this.m_games[i].vgoalieSaves, this.m_games[i].id);
                            this.m_dbCommand.ExecuteNonQuery();

                            this.SetQuery("UPDATE score_tag SET value = @p0 WHERE scoreID = @p1 AND `key` = 'hgoalie'", this.m_games[i].hgoalie, this.m_games[i].id);
                            this.m_dbCommand.ExecuteNonQuery();

                            this.m_dbCommand.CommandText = string.Format("UPDATE score_tag SET value = '{0}' WHERE scoreID = {1} AND `key` = 'hsaves'", this.m_games[i].hgoalieSaves, this.m_games[i].id);
                            this.m_dbCommand.ExecuteNonQuery();

                            // BuildBoxscore returns "" on error, and that then overwrites the
                            // stored boxscore text.
                            this.SetQuery("UPDATE score_tag SET value = @p0 WHERE scoreID = @p1 AND `key` = 'boxscore'", this.BuildBoxscore(this.m_games[i]), this.m_games[i].id);
                            this.m_dbCommand.ExecuteNonQuery();

                            // The summaries are built from the skater dictionaries filled by
                            // ReadSkaters and UpdateSkaters.
                            this.SetQuery("UPDATE score_tag SET value = @p0 WHERE scoreID = @p1 AND `key` = 'vscoringtotals'", this.UpdateScoringTotals(this.m_games[i].vskaters.Values.ToList()), this.m_games[i].id);
                            this.m_dbCommand.ExecuteNonQuery();
                            
                            this.SetQuery("UPDATE score_tag SET value = @p0 WHERE scoreID = @p1 AND `key` = 'hscoringtotals'", this.UpdateScoringTotals(this.m_games[i].hskaters.Values.ToList()), this.m_games[i].id);
                            this.m_dbCommand.ExecuteNonQuery();

                        } catch (Exception ex) {
                            ErrorLog.Log(ex.Message);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Lists every skater with at least one point, most points first and, among equal points,
        /// most goals first. Each skater gets one line with name, goals, assists and points
        /// separated by tabs; for example, 1 goal and 2 assists give "Name\t1\t2\t3". The final
        /// Trim drops the last newline, and no scorers gives "".
        /// </summary>
        private string UpdateScoringTotals(List<Skater> skaters) {
            string totals = string.Empty;
            try {
                var scorers = from skater in skaters where skater.points > 0 orderby skater.points descending, skater.goals descending select new { name = skater.outputname, goals = skater.goals, assists = skater.assists, pts = skater.points };
                foreach (var scorer in scorers) {
                    totals += string.Format("{0}\t{1}\t{2}\t{3}\n", scorer.name, scorer.goals, scorer.assists, scorer.pts);
                }
            } catch (Exception ex) {
                ErrorLog.Log(ex.Message);
                totals = string.Empty;
            }
            return totals.Trim();
        }
    }
}
