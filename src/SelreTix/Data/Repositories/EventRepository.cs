/*
 * Keeps event records in a local SQLite store and mirrors some of them to a remote MySQL database
 * through stored procedures. Local methods open a fresh connection from CreateConnection on each
 * call and turn rows into Event objects either with Map or through Dapper's alias-to-property
 * matching. Remote methods read shared state from DBStuff (login and reset flags, connection
 * string) and from FileStuff (logged-in user id, log writer). InsertAsync writes the local row
 * before the remote copy, because the remote parameters are read back from that row.
 * importAllEvents fetches a user's remote events and runs each one through InsertAsync.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using SelreTix.Data.Models;
using StraightShot.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SelreTix.Data.Repositories
{
    /// <summary>
    /// Holds no fields of its own: each method that touches a database opens and disposes its own
    /// connection, so no state carries over between calls.
    /// </summary>
    public class EventRepository : RepositoryBase
    {

        #region Constructors

        public EventRepository()
        {
        }

        #endregion

        /// <summary>
        /// Returns null when no row matches; otherwise maps the first row with Map, which reads by
        /// position, so this SELECT list must keep its seven columns in this order.
        /// </summary>
        public async Task<Event?> GetByIdAsync(string eid)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"
                SELECT eid, user_id, event_name, event_type,
                       event_distance, event_distance_unit, create_date
                FROM events
                WHERE eid = $eid;";
            cmd.Parameters.AddWithValue("$eid", eid);

            using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) return null;
            return Map(reader);
        }

        /// <summary>
        /// LIMIT 1 means that when a user has several events with the same name, only one eid comes
        /// back, whichever row SQLite yields first. A missing row or a NULL eid gives null, and the
        /// cast assumes eid comes back as text.
        /// </summary>
        public async Task<string?> SelectEventAsync(string userId, string eventName)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"
                SELECT eid
                FROM events
                WHERE user_id = $uid
                  AND event_name = $name
                LIMIT 1;";
            cmd.Parameters.AddWithValue("$uid", userId);
            cmd.Parameters.AddWithValue("$name", eventName);

            object? result = await cmd.ExecuteScalarAsync();
            if (result == null || result == DBNull.Value)
                return null;

            return (string)result;
        }

        /// <summary>
        /// Same lookup as SelectEventAsync but returns the whole row: Dapper fills Event by
        /// matching each column alias to a property name, and fills the @ parameters from the
        /// anonymous object's property names.
        /// </summary>
        public async Task<Event?> SelectEventModelAsync(string userId, string eventName)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();

            const string sql = @"
                SELECT 
                    eid AS Eid,
                    user_id AS UserId,
                    event_name AS EventName,
                    event_type AS EventType,
                    event_distance AS EventDistance,
                    event_distance_unit AS EventDistanceUnit,
                    create_date AS CreateDate
                FROM events
                WHERE user_id = @UserId
                  AND event_name = @EventName
                LIMIT 1;
            ";

            var result = await Connection.QueryFirstOrDefaultAsync<Event>(sql, new
            {
                UserId = userId,
                EventName = eventName
            });

            return result; // Returns null if no row found
        }

        /// <summary>
        /// Rows written by InsertAsync or UpdateAsync store create_date as yyyy-MM-dd HH:mm:ss
        /// text, so sorting that text descending puts the newest first. A user with no events gets
        /// an empty list.
        /// </summary>
        public async Task<IReadOnlyList<Event>> GetByUserAsync(string userId)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"
                SELECT eid, user_id, event_name, event_type,
                       event_distance, event_distance_unit, create_date
                FROM events
                WHERE user_id = $uid
                ORDER BY create_date DESC;";
            cmd.Parameters.AddWithValue("$uid", userId);

            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<Event>();
            while (await reader.ReadAsync())
                list.Add(Map(reader));

            return list;
        }

        /// <summary>
        /// Writes the local row first and then, when the flags allow, a remote copy; the returned
        /// value is e.Eid as passed in. The scalar result of the local insert is not used.
        /// </summary>
        public async Task<string> InsertAsync(Event e)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            string sql = @"
                INSERT INTO events (
                    eid, user_id, event_name, event_type,
                    event_distance, event_distance_unit, create_date
                )
                VALUES (
                    @Eid, @UserId, @EventName, @EventType,
                    @EventDistance, @EventDistanceUnit, @CreateDate
                );";

            // A missing CreateDate is replaced by the current UTC time, and both paths format to
            // whole seconds, so a time of 14:05:09.750 is stored as 14:05:09.
            await Connection.ExecuteScalarAsync<long>(sql, new
            {
                Eid = e.Eid,
                UserId = e.UserId,
                EventName = e.EventName,
                EventType = e.EventType,
                EventDistance = e.EventDistance,
                EventDistanceUnit = e.EventDistanceUnit,
                CreateDate = e.CreateDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            });

            if (DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)//Do event insertion only if log in but not performing a system reset
            {
                // The event is read back from the local store by its Eid, so the remote row takes
                // the stored values rather than the ones passed in.
                Event EventToAdd = await GetByIdAsync(e.Eid);
                // The remote insert runs synchronously (Open, then ExecuteNonQuery) inside this
                // async method, and no create date is sent to it.
                using (MySqlConnection conn = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    MySqlCommand cmd = new MySqlCommand();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "insertEvent";
                    // These names must match the parameters declared by the insertEvent procedure.
                    // The user id sent is FileStuff.LoggedInUserId, not EventToAdd.UserId, so the
                    // remote owner follows whoever is logged in.
                    cmd.Parameters.AddWithValue("Event_id", EventToAdd.Eid);
                    cmd.Parameters.AddWithValue("User_Id", FileStuff.LoggedInUserId);
                    cmd.Parameters.AddWithValue("Event_name", EventToAdd.EventName);
                    cmd.Parameters.AddWithValue("Event_type", EventToAdd.EventType);
                    cmd.Parameters.AddWithValue("Event_distance", EventToAdd.EventDistance);
                    cmd.Parameters.AddWithValue("Event_distance_unit", EventToAdd.EventDistanceUnit);

                    conn.Open();
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }

            }
            return e.Eid;
        }

        /// <summary>
        /// Touches only the remote store; nothing is written locally. When the user is not logged
        /// in or a reset is running, it skips the call and just returns e.Eid.
        /// </summary>
        public async Task<string> InsertSharedAsync(Event e, int Num_Arrows, int roundsToComplete)
        {
            if (DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)//Do event insertion only if log in but not performing a system reset
            {
                using (MySqlConnection conn = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    MySqlCommand cmd = new MySqlCommand();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "insertSharedEvent";
                    cmd.Parameters.AddWithValue("_Event_id", e.Eid);
                    cmd.Parameters.AddWithValue("_User_Id", FileStuff.LoggedInUserId);
                    cmd.Parameters.AddWithValue("_Shared_invitee_user_id", e.Invitee_UserId);
                    cmd.Parameters.AddWithValue("_SharedEvent_id", e.Eid);//Same Id as events
                    cmd.Parameters.AddWithValue("_Event_name", e.EventName);
                    cmd.Parameters.AddWithValue("_Event_type", e.EventType);
                    cmd.Parameters.AddWithValue("_Event_distance", e.EventDistance);
                    cmd.Parameters.AddWithValue("_Event_distance_unit", e.EventDistanceUnit);
                    // The arrow count and rounds to complete are not part of Event; they reach
                    // only the remote procedure.
                    cmd.Parameters.AddWithValue("_Num_Arrows", Num_Arrows);
                    cmd.Parameters.AddWithValue("_Rounds_To_Complete", roundsToComplete);

                    conn.Open();
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
            }
            return e.Eid;
        }

        /// <summary>
        /// Rewrites every column except eid and user_id for the row with a matching eid; if no row
        /// matches, nothing changes and no error is raised.
        /// </summary>
        public async Task UpdateAsync(Event e)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"
                UPDATE events
                SET event_name = $name,
                    event_type = $type,
                    event_distance = $dist,
                    event_distance_unit = $unit,
                    create_date = $created
                WHERE eid = $eid;";

            cmd.Parameters.AddWithValue("$eid", e.Eid);
            cmd.Parameters.AddWithValue("$name", e.EventName);
            cmd.Parameters.AddWithValue("$type", e.EventType);
            // A null distance or unit is passed as DBNull.Value so that the column is set to NULL.
            cmd.Parameters.AddWithValue("$dist", (object?)e.EventDistance ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$unit", (object?)e.EventDistanceUnit ?? DBNull.Value);
            // As in InsertAsync, a null CreateDate becomes the current UTC time, so an update
            // without a date overwrites the stored date with the time of the update.
            cmd.Parameters.AddWithValue("$created",
                e.CreateDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes the row whose eid equals the given value; a missing row is not an error.
        /// </summary>
        public async Task DeleteAsync(int eid)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"
                DELETE FROM events
                WHERE eid = $eid;";
            cmd.Parameters.AddWithValue("$eid", eid);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns "okay" on success or the message of the first exception. Events inserted before
        /// a failure stay inserted, since each InsertAsync commits on its own and may also send a
        /// remote copy when logged in.
        /// </summary>
        public async Task<String> importAllEvents(string OldUserID)
        {
            try
            {
                // getAllRemoteEvents passes a server error on, so it ends up here as its message.
                List<Event> remote_Events = await getAllRemoteEvents(OldUserID);
                foreach (Event ev in remote_Events)
                {
                    await InsertAsync(ev);
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "okay";
        }
        /// <summary>
        /// Reads every row of event_types. MapType reads by position, so id must stay first and
        /// name second; the aliases play no part in mapping here.
        /// </summary>
        public async Task<IReadOnlyList<EventType>> GetAllEventTypes()
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"
                SELECT event_types.event_type_id as EventTypeId,
                       event_types.event_type_name as EventTypeName
                        FROM event_types;
            ";

            using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<EventType>();
            while (await reader.ReadAsync())
                list.Add(MapType(reader));

            return list;
        }


        #region Mapping
        /// <summary>
        /// Reads by ordinal, matching the seven-column SELECT in GetByIdAsync and GetByUserAsync.
        /// The first four columns are read with GetString and no null check, so a NULL in any of
        /// them throws.
        /// </summary>
        private Event Map(SqliteDataReader reader)
        {
            return new Event
            {
                // TEXT PKs
                Eid = reader.GetString(0),
                UserId = reader.GetString(1),
                EventName = reader.GetString(2),
                EventType = reader.GetString(3),

                // Nullable / non-text values
                EventDistance = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                EventDistanceUnit = reader.IsDBNull(5) ? null : reader.GetString(5),

                // Datetime handling for TEXT storage
                CreateDate = reader.IsDBNull(6)
                    ? null
                    : DateTime.Parse(reader.GetString(6))
            };

        }
        /// <summary>
        /// Reads columns 0 and 1 as text; a NULL in either throws.
        /// </summary>
        private EventType MapType(SqliteDataReader reader)
        {
            return new EventType
            {
                // TEXT PKs
                EventTypeId = reader.GetString(0),
                EventTypeName = reader.GetString(1)
            };

        }

        #endregion
        /// <summary>
        /// Remote-only insert through Dapper: the procedure hands back the new id in the output
        /// parameter Event_id, which is read after the call ends.
        /// </summary>
        public static async Task<int> insertEvent(string eName, string eType, int eDistance, string eunit)
        {
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                var p = new DynamicParameters();
                p.Add("User_Id", FileStuff.LoggedInUserId, DbType.String);
                p.Add("Event_name", eName, DbType.String);
                p.Add("Event_type", eType, DbType.String);
                p.Add("Event_distance", eDistance, DbType.Int32);
                // Only the first character of the unit is sent, so "yards" becomes "y"; an empty
                // string makes Substring throw.
                p.Add("Event_distance_unit", eunit.Substring(0, 1), DbType.String);
                p.Add("Event_id", null, DbType.Int32, ParameterDirection.Output);
                await my.ExecuteAsync("insertEvent", p, commandType: CommandType.StoredProcedure);
                // Output values are filled only once ExecuteAsync has completed, so this read must
                // come after it.
                int newEventID = p.Get<int>("@Event_id");

                return newEventID;
            }
        }
        /// <summary>
        /// Returns the first column of the first row as an int, or -1 when there is no row, the
        /// value is null, or the query throws. OpenAsync sits outside the try, so a failure to
        /// connect still propagates.
        /// </summary>
        public static async Task<int> selectEvent(string event_name)
        {
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                try
                {
                    var p = await my.QueryFirstOrDefaultAsync<int?>(
                        "selectEvent",
                        new { user_Id = FileStuff.LoggedInUserId, event_name = event_name },
                        commandType: CommandType.StoredProcedure
                    );

                    return p ?? -1;
                }
                catch
                {
                    return -1;
                }
            }
        }
        /// <summary>
        /// Every call writes to the log. A missing row gives null through FirstOrDefault, while any
        /// exception gives a new empty Event, so callers must check for both.
        /// </summary>
        public async Task<Event> selectSharedEvent(string shared_event_id)
        {
            try
            {
                FileStuff.insertLog("In DB Shared Events");
                using (var my = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    await my.OpenAsync();
                    var p = (await my.QueryAsync<Event>("selectSharedEvent",
                                                        new { shared_event_id = shared_event_id },
                                                        commandType: CommandType.StoredProcedure)
                            ).FirstOrDefault();
                    FileStuff.insertLog("In DB Events got row for event " + shared_event_id);
                    return p;
                }
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Failed to load pars: " + ex.ToString());
                Console.WriteLine(ex.Message);
                return new Event();
            }
        }
        /// <summary>
        /// Returns the first column of the first row the procedure yields. First throws when there
        /// are no rows, and that case, like any other error, is logged and returns an empty string.
        /// </summary>
        public async Task<string> updateSharedEvent(string shared_event_id)
        {
            try
            {
                FileStuff.insertLog("In DB Shared Events, update event");
                using (var my = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    await my.OpenAsync();
                    var p = (await my.QueryAsync<string>("updateSharedEvent",
                                                        new { shared_event_id = shared_event_id },
                                                        commandType: CommandType.StoredProcedure)
                            ).First();
                    FileStuff.insertLog("In DB Events updated status for event " + shared_event_id);
                    return p;
                }
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Failed to load pars: " + ex.ToString());
                Console.WriteLine(ex.Message);
                return "";
            }
        }

        /// <summary>
        /// The shared-event id is generated here by DBStuff.generateRandomId, sent with the
        /// logged-in user and the event id, and returned to the caller. Exceptions are not caught.
        /// </summary>
        public static async Task<string> insertSharedEvent(string shared_user_id, int shared_eid)
        {
            string newSharedEid = DBStuff.generateRandomId();
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                await my.ExecuteAsync(
                    "insertSharedEvent",
                    new
                    {
                        shared_event_id = newSharedEid,
                        user_id = FileStuff.LoggedInUserId,
                        event_id = shared_eid
                    },
                commandType: CommandType.StoredProcedure);

                return newSharedEid;
            }
        }
        /// <summary>
        /// Each invitee row gets a fresh GUID as its id and a resend flag of "n". The method
        /// returns "done" once the procedure finishes, and exceptions propagate to the caller.
        /// </summary>
        public async Task<string> insertSharedInvitees(string shared_user_id, string shared_invitee, string shared_eid)
        {
            string invitee_id = Guid.NewGuid().ToString();
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                await my.ExecuteAsync(
                    "insertSharedInvitee",
                    new
                    {
                        shared_invitee_id = invitee_id,
                        shared_invitee_user_id = shared_invitee,
                        resend_invitee = "n",
                        shared_event_id = shared_eid
                    },
                commandType: CommandType.StoredProcedure);

                return "done";
            }
        }
        /// <summary>
        /// Unlike the other remote readers, it logs and then rethrows with a bare throw, keeping
        /// the original stack, so the caller sees the failure instead of an empty list.
        /// </summary>
        private async Task<List<Event>> getAllRemoteEvents(string OldUserID)
        {
            try
            {
                FileStuff.insertLog("In DB Events");
                using (var my = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    await my.OpenAsync();
                    var p = (await my.QueryAsync<Event>(
                                "getAllEvents",
                                new { OldUserID = OldUserID },
                                commandType: CommandType.StoredProcedure)
                            ).AsList();
                    FileStuff.insertLog("In DB Events got list " + p.Count);
                    return p;
                }
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Failed to load pars: " + ex.ToString());
                Console.WriteLine(ex.Message);
                throw;
            }
        }
        /// <summary>
        /// On failure it logs and returns an empty list, so callers cannot tell an error from a
        /// user with no shared events.
        /// </summary>
        public async Task<List<SharedEventDisplay>> getSharedEvents(string LocalUserId)
        {
            try
            {
                FileStuff.insertLog("In DB Events");
                using (var my = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    await my.OpenAsync();
                    var p = (await my.QueryAsync<SharedEventDisplay>(
                                "selectSharedEventsByUser_test",
                                new { local_UserId = LocalUserId },
                                commandType: CommandType.StoredProcedure)
                            ).AsList();
                    FileStuff.insertLog("In DB Events got list " + p.Count);
                    return p;
                }
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Failed to load pars: " + ex.ToString());
                Console.WriteLine(ex.Message);
                return new List<SharedEventDisplay>();
            }
        }

    }

}
