/*
 * Wraps each data operation the app uses in a static call. Local work goes through repositories,
 * mostly filtered by FileStuff.LoggedInUserId, while the shared-event and results calls reach the
 * server, two of them directly through Dapper on stored procedures. InitializeLocalDb must run
 * before any local call, because it sets the path every GetConnection uses and creates and seeds
 * the tables. The two test methods set the static flags, and selectAppUser reads
 * userRemoteLoggedIn to decide whether it may ask the server. insertAppUser and
 * changeAppUserDevice set FileStuff.LoggedInUserId, which later participant, event and report
 * calls pass as the user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using SelreTix.Data.Models;
using SelreTix.Data.Repositories;
using StraightShot.Data;

namespace StraightShot.Services
{
    /// <summary>
    /// The app's door to both databases: the local SQLite store, which the repositories read and
    /// write, and the MariaDB server they mirror to through stored procedures.
    /// </summary>
    public static class DBStuff
    {
        /// <summary>
        /// Set true by testLocalConnection when the local store answers a query, and false when
        /// that query throws.
        /// </summary>
        public static bool userLoggedIn = false;
        /// <summary>
        /// Set by testRemoteConnection; selectAppUser asks the server only while this is true, so
        /// it reflects the last test rather than the current state.
        /// </summary>
        public static bool userRemoteLoggedIn = false;
        public static bool performingLocalReset = false;
        public static bool dbOffline = false;

        /// <summary>
        /// Set by InitializeLocalDb and read by GetConnection on every call, so no local query
        /// should run before initialization.
        /// </summary>
        static string localDbPath = "";

        /// <summary>
        /// The server's connection string, read each time so a changed db_ip_address takes effect.
        /// </summary>
        public static string dbstuffConn => new MySqlConnectionStringBuilder
        {
            Server = Preferences.Default.Get("db_ip_address", "203.0.113.10"),
            Database = "selretix",
            UserID = "selretix_app",
            Password = "selretix_app",
            ConnectionTimeout = 3,
        }.ConnectionString;

        /// <summary>
        /// Gives 32 hex digits with no hyphens ("N" format). It is the primary key for users,
        /// participants, events and rounds, and the fallback key for FileStuff's new file records.
        /// </summary>
        public static string generateRandomId() => Guid.NewGuid().ToString("N");

        // ---------------- local store ----------------
        public static async Task InitializeLocalDb(string path)
        {
            // The path must be stored first, because checkToBuildLocalDB opens its connection
            // through GetConnection, which reads localDbPath.
            localDbPath = path;
            await checkToBuildLocalDB();
        }

        /// <summary>
        /// Each call returns a new, unopened connection that the caller opens and disposes. With
        /// pooling off, disposing closes the database file instead of keeping it open in a pool.
        /// </summary>
        public static SqliteConnection GetConnection() =>
            new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = localDbPath, Pooling = false }.ConnectionString);

        public static async Task checkToBuildLocalDB()
        {
            using var conn = GetConnection();
            await conn.OpenAsync();
            // IF NOT EXISTS lets this script run on every start without error. A table that
            // already exists keeps its columns even when its definition here differs.
            await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS app_users (
                    user_id TEXT PRIMARY KEY, user_first_name TEXT NOT NULL, user_last_name TEXT,
                    user_login_id TEXT NOT NULL, user_password TEXT, user_inactive INTEGER,
                    device_guid TEXT, date_created TEXT, date_last_accessed TEXT);
                CREATE TABLE IF NOT EXISTS participants (
                    pid TEXT PRIMARY KEY, user_id TEXT NOT NULL, participant_fname TEXT NOT NULL,
                    participant_lname TEXT NOT NULL, participant_highscore REAL, inactive INTEGER,
                    create_date TEXT);
                CREATE TABLE IF NOT EXISTS events (
                    eid TEXT PRIMARY KEY, user_id TEXT NOT NULL, event_name TEXT NOT NULL,
                    event_type TEXT NOT NULL, event_distance INTEGER, event_distance_unit TEXT,
                    create_date TEXT);
                CREATE TABLE IF NOT EXISTS events_detail (
                    eid_id TEXT PRIMARY KEY, user_id TEXT NOT NULL, eid TEXT NOT NULL, pid TEXT,
                    shoot_round TEXT, ring1 INTEGER, ring2 INTEGER, ring3 INTEGER, ring4 INTEGER,
                    ring5 INTEGER, round_summary REAL, date_created TEXT);
                CREATE TABLE IF NOT EXISTS event_types (
                    event_type_id TEXT PRIMARY KEY, event_type_name TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS htmlreportcode (
                    html_section TEXT PRIMARY KEY, html_code TEXT NOT NULL);");

            // SQLite returns count(*) as a 64-bit integer, hence long. The three event types are
            // seeded only into an empty table, and Dapper runs the INSERT once for each element of
            // the array.
            if (await conn.ExecuteScalarAsync<long>("SELECT count(*) FROM event_types;") == 0)
                await conn.ExecuteAsync("INSERT INTO event_types (event_type_id, event_type_name) VALUES (@id, @name);", new[]
                {
                    new { id = "F", name = "Field" },
                    new { id = "T", name = "Target" },
                    new { id = "3D", name = "3D" },
                });

            // Report templates are seeded the same way, only when the table is empty, so changes
            // to stored rows survive restarts. Row sections carry %...% placeholders, and each
            // head section holds an allrows marker inside its table.
            if (await conn.ExecuteScalarAsync<long>("SELECT count(*) FROM htmlreportcode;") == 0)
                await conn.ExecuteAsync("INSERT INTO htmlreportcode (html_section, html_code) VALUES (@section, @code);", new[]
                {
                    new { section = "table_css", code = "<head><meta charset=\"utf-8\"><style>body{font-family:Arial,sans-serif}table{border-collapse:collapse}th,td{border:1px solid #999;padding:4px 8px;text-align:right}th{background:#a7cef0}</style></head>" },
                    new { section = "table_title", code = "<body><h2>%title%</h2>" },
                    new { section = "dtl_table_head", code = "<table><tr><th>Event</th><th>Name</th><th>Round</th><th>Miss</th><th>Ring 1</th><th>Ring 2</th><th>Ring 3</th><th>Ring 4</th><th>Score</th></tr>allrows</table></body>" },
                    new { section = "dtl_table_row", code = "<tr><td>%date%</td><td>%name%</td><td>%round%</td><td>%miss%</td><td>%one%</td><td>%two%</td><td>%three%</td><td>%four%</td><td>%score%</td></tr>" },
                    new { section = "sum_table_head", code = "<table><tr><th>Event</th><th>Name</th><th>Rounds</th><th>Miss</th><th>Ring 1</th><th>Ring 2</th><th>Ring 3</th><th>Ring 4</th><th>Score</th><th>Avg</th><th>Best</th></tr>allrows</table></body>" },
                    new { section = "sum_table_row", code = "<tr><td>%date%</td><td>%name%</td><td>%round%</td><td>%miss%</td><td>%one%</td><td>%two%</td><td>%three%</td><td>%four%</td><td>%score%</td><td>%avg%</td><td>%total%</td></tr>" },
                });
        }

        public static async Task testLocalConnection()
        {
            // Opening the file and counting app_users checks both that the store opens and that
            // the schema exists. Any exception is logged and clears the flag instead of reaching
            // the caller.
            try
            {
                using var conn = GetConnection();
                await conn.OpenAsync();
                await conn.ExecuteScalarAsync<long>("SELECT count(*) FROM app_users;");
                userLoggedIn = true;
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Local database not usable: " + ex.Message);
                userLoggedIn = false;
            }
        }

        public static async Task testRemoteConnection()
        {
            try
            {
                // Only opening the connection is tested, with no query. ConnectionTimeout 3 in
                // dbstuffConn limits the wait to about three seconds before the catch sets the
                // flag false.
                using var my = new MySqlConnection(dbstuffConn);
                await my.OpenAsync();
                userRemoteLoggedIn = true;
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Remote database not reachable: " + ex.Message);
                userRemoteLoggedIn = false;
            }
        }

        // ---------------- users ----------------
        /// <summary>
        /// The local user with that login; when there is none and the server is reachable, the
        /// server's user with that login (a user registered on another device), else null.
        /// </summary>
        public static async Task<AppUser> selectAppUser(string loginId)
        {
            var repo = new AppUserRepository();
            AppUser user = await repo.GetByLoginIdAsync(loginId);
            // The server is tried only when the local store has no such login and the last remote
            // test succeeded.
            if (user == null && userRemoteLoggedIn)
            {
                AppUser remote = await repo.getRemoteAppUserByLogin(loginId);
                // A null remote result gives null here, so user stays null. A result is kept only
                // when its LoginId equals the requested one exactly, so a returned "bob" for "Bob"
                // is discarded.
                if (remote?.LoginId == loginId)
                    user = remote;
            }
            return user;
        }

        public static async Task<string> insertAppUser(string deviceGuid, string firstName, string lastName, string loginId, string password)
        {
            // The id is generated here, not by the repository, so it can be returned and made the
            // current user.
            string userId = generateRandomId();
            await new AppUserRepository().InsertAsync(new AppUser
            {
                UserId = userId,
                FirstName = firstName,
                LastName = lastName,
                LoginId = loginId,
                Password = password,
                Inactive = 0,
                DeviceGuid = deviceGuid,
            });
            // The new user becomes the logged-in user at once, so the participant and event calls
            // that follow are filed under it.
            FileStuff.LoggedInUserId = userId;
            return userId;
        }

        public static async Task<int> changeAppUserDevice(string userId, string deviceGuid)
        {
            int count = await new AppUserRepository().ChangeDeviceAsync(userId, deviceGuid);
            // The user becomes the logged-in user whatever count the repository returns, including
            // 0.
            FileStuff.LoggedInUserId = userId;
            return count;
        }

        public static async Task<AppUser> selectAppUserId(string userId, bool remote)
        {
            var repo = new AppUserRepository();
            // With remote true the server's copy is read; otherwise the local row is read.
            return remote ? await repo.getRemoteAppUser(userId) : await repo.GetByIdAsync(userId);
        }

        // ---------------- participants ----------------
        /// <summary>
        /// type is stored as Inactive: 0 a local participant, 2 the account's owner.
        /// </summary>
        public static async Task<string> insertParticipant(string firstName, string lastName, int type = 0)
        {
            // The Pid is new on every call; nothing here checks for an existing participant with
            // the same name. The method returns whatever the repository's InsertAsync returns.
            return await new ParticipantRepository().InsertAsync(new Participant
            {
                Pid = generateRandomId(),
                UserId = FileStuff.LoggedInUserId,
                FirstName = firstName,
                LastName = lastName,
                Inactive = type,
            });
        }

        /// <summary>
        /// onlyActive passes through unchanged. When the repository returns null, ?. makes the
        /// result null instead of an empty list.
        /// </summary>
        public static async Task<List<Participant>> getAllparticipants(int onlyActive = 0) =>
            (await new ParticipantRepository().GetByUserAsync(FileStuff.LoggedInUserId, onlyActive))?.ToList();

        public static async Task<int> changeParticipant(string pid, string firstName, string lastName) =>
            await new ParticipantRepository().ChangeNameAsync(FileStuff.LoggedInUserId, pid, firstName, lastName);

        /// <summary>
        /// Flags the participant inactive rather than deleting the row.
        /// </summary>
        public static async Task<int> deleteParticipant(string pid)
        {
            var repo = new ParticipantRepository();
            // The full row is read so that only Inactive changes when the update writes it back.
            // An owner row (Inactive 2) also becomes 1.
            Participant participant = await repo.GetByIdAsync(pid);
            if (participant == null)
                return 0;
            participant.Inactive = 1;
            return await repo.UpdateAsync(participant);
        }

        /// <summary>
        /// The name lookup is limited to the logged-in user's participants.
        /// </summary>
        public static async Task<string> selectParticipantByFullName(string firstName, string lastName) =>
            await new ParticipantRepository().GetIdByFullNameAsync(FileStuff.LoggedInUserId, firstName, lastName);

        public static async Task<List<Participant>> getAllShareParticipants() =>
            await new ParticipantRepository().getAllSharedParticipants(FileStuff.LoggedInUserId);

        // ---------------- events and rounds ----------------
        public static async Task<List<EventType>> getEventTypes() =>
            (await new EventRepository().GetAllEventTypes()).ToList();

        /// <summary>
        /// Looks up an event by name among the logged-in user's events only.
        /// </summary>
        public static async Task<string> selectEvent(string eventName) =>
            await new EventRepository().SelectEventAsync(FileStuff.LoggedInUserId, eventName);

        public static async Task<string> insertEvent(string eventName, string eventType, int distance, string unit)
        {
            // Every call creates a new Eid and does not look for an event with the same name;
            // selectEvent can find an existing one first.
            return await new EventRepository().InsertAsync(new Event
            {
                Eid = generateRandomId(),
                UserId = FileStuff.LoggedInUserId,
                EventName = eventName,
                EventType = eventType,
                EventDistance = distance,
                EventDistanceUnit = unit,
            });
        }

        /// <summary>
        /// Finds a round by the combination of user, event, participant and round label.
        /// </summary>
        public static async Task<string> selectEventDetails(string eid, string pid, string round) =>
            await new EventDetailRepository().GetIdByCompositeAsync(FileStuff.LoggedInUserId, eid, pid, round);

        public static async Task<string> insertRound(string eid, string pid, string round, int ring1, int ring2, int ring3, int ring4, int ring5, double summary)
        {
            // The result of InsertAsync is ignored; callers get the id generated here.
            string eidId = generateRandomId();
            await new EventDetailRepository().InsertAsync(new EventDetail
            {
                EidId = eidId,
                UserId = FileStuff.LoggedInUserId,
                Eid = eid,
                Pid = pid,
                ShootRound = round,
                Ring1 = ring1,
                Ring2 = ring2,
                Ring3 = ring3,
                Ring4 = ring4,
                Ring5 = ring5,
                RoundSummary = summary,
            });
            return eidId;
        }

        // ---------------- shared events (server) ----------------
        public static async Task<string> insertSharedEvent(string eventName, string eventTypeId, short distance, string unit, short numArrows, int roundsToComplete, string inviteeUserId)
        {
            // The inviting user is the logged-in one. numArrows and roundsToComplete travel beside
            // the Event to the repository, since the Event itself has no fields for them.
            return await new EventRepository().InsertSharedAsync(new Event
            {
                Eid = generateRandomId(),
                UserId = FileStuff.LoggedInUserId,
                Invitee_UserId = inviteeUserId,
                EventName = eventName,
                EventType = eventTypeId,
                EventDistance = distance,
                EventDistanceUnit = unit,
            }, numArrows, roundsToComplete);
        }

        public static async Task<string> insertSharedInvitee(string userId, string inviteeUserId, string sharedEventId) =>
            await new EventRepository().insertSharedInvitees(userId, inviteeUserId, sharedEventId);

        public static async Task<string> insertSharedParticipant(string sharedEventId, string pid, string userId, int? inactive)
        {
            // Each shared participant row gets a new SharedPid, while Pid, UserId and the nullable
            // Inactive pass through as given.
            return await new ParticipantRepository().InsertShareAsync(sharedEventId, new Participant
            {
                SharedPid = generateRandomId(),
                Pid = pid,
                UserId = userId,
                Inactive = inactive,
            });
        }

        public static async Task<List<SharedEventDisplay>> getSharedEvents() =>
            await new EventRepository().getSharedEvents(FileStuff.LoggedInUserId);

        public static async Task<Event> getSharedEvent(string sharedEventId) =>
            await new EventRepository().selectSharedEvent(sharedEventId);

        public static async Task<List<Participant>> getSharedEventParticipants(string userId, string sharedEventId) =>
            await new ParticipantRepository().getSharedEventParticipants(userId, sharedEventId);

        /// <summary>
        /// Writes the given scores for the shared event through the repository.
        /// </summary>
        public static async Task insertSharedEventDetails(string sharedEventId, Dictionary<string, roundScore> scores) =>
            await new EventDetailRepository().insertSharedRounds(sharedEventId, scores);

        public static async Task<string> updateSharedEvent(string sharedEventId) =>
            await new EventRepository().updateSharedEvent(sharedEventId);

        /// <summary>
        /// The event, its participants, their totals best first and one row a round, read in one
        /// call from the server.
        /// </summary>
        public static async Task<FinalSharedEventResults> GetFinalSharedEventResultsAsync(string sharedEventId)
        {
            using var my = new MySqlConnection(dbstuffConn);
            await my.OpenAsync();
            // The parameter name _shared_event_id must match the stored procedure's parameter. The
            // result sets must be read in the order the procedure returns them, so the four
            // ReadAsync calls below keep that order.
            using var grid = await my.QueryMultipleAsync("getFinalSharedEventResults",
                new { _shared_event_id = sharedEventId }, commandType: CommandType.StoredProcedure);
            // Event is the first row of the first set, or null when that set is empty. The other
            // three sets become lists, empty when they have no rows.
            return new FinalSharedEventResults
            {
                Event = (await grid.ReadAsync<SharedEventInfo>()).FirstOrDefault(),
                Participants = (await grid.ReadAsync<SharedEventParticipant>()).ToList(),
                Totals = (await grid.ReadAsync<SharedEventSummaryTotal>()).ToList(),
                Details = (await grid.ReadAsync<SharedEventDetailRow>()).ToList(),
            };
        }

        public static async Task<IEnumerable<ResultsParticipants>> GetSharedEventRecipientEmails(string sharedEventId)
        {
            using var my = new MySqlConnection(dbstuffConn);
            await my.OpenAsync();
            // ToList reads all rows into memory before the connection is disposed on return.
            return (await my.QueryAsync<ResultsParticipants>("getSharedEventRecipients",
                new { _shared_event_id = sharedEventId }, commandType: CommandType.StoredProcedure)).ToList();
        }

        // ---------------- reports ----------------
        public static async Task<TotalStatsSummary> getParticipantTotalStatsSummary(string pid, string filter) =>
            await new ReportRepository().GetParticipantTotalStatsSummaryAsync(FileStuff.LoggedInUserId, pid, filter);

        /// <summary>
        /// The per-event and per-round report calls take the same arguments, and both pass pid and
        /// filter through with the logged-in user.
        /// </summary>
        public static async Task<IReadOnlyList<EventStatRowData>> getParticipantEventsSummary(string pid, string filter) =>
            await new ReportRepository().GetParticipantEventsSummaryAsync(FileStuff.LoggedInUserId, pid, filter);

        public static async Task<IReadOnlyList<EventStatRowData>> getParticipantEventsDetail(string pid, string filter) =>
            await new ReportRepository().GetParticipantEventsDetailAsync(FileStuff.LoggedInUserId, pid, filter);

        /// <summary>
        /// Returns the template rows seeded by checkToBuildLocalDB, or as later stored.
        /// </summary>
        public static async Task<List<HtmlReportCode>> getAllHTMLCode() =>
            (await new ReportRepository().GetAllHtmlCodeAsync()).ToList();
    }
}
