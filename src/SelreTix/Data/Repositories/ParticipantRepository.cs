/*
 * Stores participant rows in a local SQLite table through the connection from RepositoryBase. When
 * the DBStuff flags show a remote login and no local reset, it also sends inserts and edits to a
 * MySQL database through stored procedures. Local queries build objects with Map, which also
 * derives PType from the inactive column. Remote lists come through MapShare or Dapper's by-name
 * mapping. Each write changes the local row first, and then a private helper reloads that row by
 * pid and forwards its values, so the local step must come before the remote one; every method
 * opens and disposes its own connections, and the class keeps no state of its own.
 */
using Dapper;
using MySqlConnector;
using SelreTix.Data.Models;
using StraightShot.Services;
using System.Data;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace SelreTix.Data.Repositories
{
    public class ParticipantRepository : RepositoryBase
    {
        public ParticipantRepository()
        {
        }

        // -------------------------------------------------------------
        // MAP SQLITE → MODEL
        // -------------------------------------------------------------
        private Participant Map(SqliteDataReader reader)
        {
            // Reads columns by the aliases used in the SELECTs of GetByIdAsync and GetByUserAsync,
            // so renaming an alias there breaks the lookup here. A NULL HighScore stays null, a
            // NULL Inactive becomes 0, and CreateDate is stored as text and parsed with
            // DateTime.Parse. PType is "l" when inactive is 0 or NULL and "o" for any other value;
            // for example, inactive 1 gives "o".
            return new Participant
            {
                Pid = reader.GetString(reader.GetOrdinal("Pid")),
                UserId = reader.GetString(reader.GetOrdinal("UserId")),
                FirstName = reader.GetString(reader.GetOrdinal("FirstName")),
                LastName = reader.GetString(reader.GetOrdinal("LastName")),
                HighScore = reader.IsDBNull(reader.GetOrdinal("HighScore")) ? null : reader.GetDouble(reader.GetOrdinal("HighScore")),
                Inactive = reader.IsDBNull(reader.GetOrdinal("Inactive")) ? 0 : reader.GetInt32(reader.GetOrdinal("Inactive")),
                CreateDate = reader.IsDBNull(reader.GetOrdinal("CreateDate"))
                    ? null
                    : DateTime.Parse(reader.GetString(reader.GetOrdinal("CreateDate"))),
                PType = (reader.IsDBNull(reader.GetOrdinal("Inactive")) ? 0 : reader.GetInt32(reader.GetOrdinal("Inactive"))) == 0 
                        ? "l"
                        : "o"
            };
        }

        /// <summary>
        /// Reads a getSharedAllParticipants result row by column name, including PType and
        /// UserLoginId, which Map does not set. HighScore and Inactive are not read, so they keep
        /// the Participant's defaults. The MySQL DATETIME is converted to text and back using the
        /// current culture.
        /// </summary>
        private Participant MapShare(MySqlDataReader reader)
        {
            return new Participant
            {
                PType = reader.GetString(reader.GetOrdinal("PType")),
                Pid = reader.GetString(reader.GetOrdinal("Pid")),
                UserId = reader.GetString(reader.GetOrdinal("UserId")),
                FirstName = reader.GetString(reader.GetOrdinal("FirstName")),
                LastName = reader.GetString(reader.GetOrdinal("LastName")),
                CreateDate = reader.IsDBNull(reader.GetOrdinal("CreateDate")) ? null : Convert.ToDateTime(reader.GetDateTime(reader.GetOrdinal("CreateDate")).ToString()),
                UserLoginId = reader.GetString(reader.GetOrdinal("UserLoginId"))
            };
        }

        // -------------------------------------------------------------
        // GET BY ID
        // -------------------------------------------------------------
        public async Task<Participant> GetByIdAsync(string pid)
        {
            // Looks up by pid alone, with no user filter, and returns the first row read, or null
            // when no row matches.
            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();

                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"
            SELECT 
                pid AS Pid,
                user_id AS UserId,
                participant_fname AS FirstName,
                participant_lname AS LastName,
                participant_highscore AS HighScore,
                inactive AS Inactive,
                create_date AS CreateDate
            FROM participants
            WHERE pid = $pid;";

                    // Microsoft.Data.Sqlite accepts $ and @ prefixes, and the name here, prefix
                    // included, must match the placeholder in the SQL text.
                    cmd.Parameters.AddWithValue("$pid", pid);

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        // A null result here reaches changeParticipant and insertParticipant,
                        // which read fields from it, so an unknown pid throws a
                        // NullReferenceException in those helpers.
                        if (!await reader.ReadAsync())
                            return null;

                        return Map(reader);
                    }
                }
            }
        }

        // -------------------------------------------------------------
        // GET BY USER ID
        // -------------------------------------------------------------
        public async Task<IReadOnlyList<Participant>> GetByUserAsync(string userId, int onlyActive = 0)
        {
            // onlyActive 1 keeps rows whose inactive is NULL or 0. Any other value, including the
            // default 0, returns every row of the user; for example, GetByUserAsync(u, 1) hides a
            // row with inactive 1, while GetByUserAsync(u) shows it.
            string sql = @"
                SELECT pid as Pid
	                ,user_id as UserId
	                ,participant_fname as FirstName
	                ,participant_lname as LastName
	                ,participant_highscore as HighScore
	                ,inactive as Inactive
	                ,create_date as CreateDate
                FROM participants
                WHERE user_id = @uid";

            if (onlyActive == 1)
                sql += @" AND (inactive IS NULL OR inactive = 0)";
            // Appended after the optional filter so that ORDER BY stays at the end; rows are
            // sorted by last name, then first name.
            sql += " ORDER BY participant_lname, participant_fname;";

            // Any exception, including unparsable CreateDate text in Map, is written to the
            // console and turned into null, so callers must treat null as failure and an empty
            // list as no rows.
            try
            {
                List<Participant> rtnParticipants = new List<Participant>();
                using (var Connection = CreateConnection())
                {
                    await Connection.OpenAsync();

                    using (var cmd = Connection.CreateCommand())
                    {
                        
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("@uid", userId);

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            if (reader == null)
                                return null;

                            while (await reader.ReadAsync())
                                rtnParticipants.Add(Map(reader));
                        }
                    }
                }
                return rtnParticipants;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        public async Task<IReadOnlyList<Participant>> GetShareByUserAsync(string userId)
        {
            // Unites the user's own rows, tagged 'l' with an empty login id, with the rows of
            // every other app user, tagged 'r' with that user's login id. Both halves inner-join
            // app_users, so participants whose user_id has no app_users row are left out, and
            // UNION drops duplicate rows. Sorting login ids in descending order puts the 'l' rows,
            // whose id is '', after every 'r' row with a non-empty id.
            string sql = @"
	                        SELECT 'l' AS participantType
		                        ,par.pid AS Pid
		                        ,par.user_id AS UserId
		                        ,par.participant_fname AS FirstName
		                        ,par.participant_lname AS LastName
		                        ,par.create_date AS CreateDate
		                        ,'' AS user_login_id
	                        FROM participants par
	                        INNER JOIN app_users app ON app.user_id = par.user_id
	                        WHERE par.user_id = @uid
	                        UNION
	                        SELECT 'r' AS participantType
		                        ,par.pid
		                        ,app.user_id
		                        ,par.participant_fname
		                        ,par.participant_lname
		                        ,par.create_date
		                        ,app.user_login_id
	                        FROM app_users app
	                        INNER JOIN participants par ON par.user_id = app.user_id
	                        WHERE app.user_id <> @uid
	                        ORDER BY user_login_id DESC;";
            try
            {
                List<Participant> rtnParticipants = new List<Participant>();
                using (var Connection = CreateConnection())
                {
                    await Connection.OpenAsync();
                    using (var cmd = Connection.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("@uid", userId);

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            if (reader == null)
                                return null;

                            // Reads by position in SELECT order: type, pid, user id, first name,
                            // last name, create date text, login id. The column names come from
                            // the first half of the UNION, which is why reading by position is
                            // used rather than by the aliases of the second half.
                            while (await reader.ReadAsync())
                                rtnParticipants.Add(new Participant
                                {
                                    PType = reader.GetString(0),
                                    Pid = reader.GetString(1),
                                    UserId = reader.GetString(2),
                                    FirstName = reader.GetString(3),
                                    LastName = reader.GetString(4),
                                    CreateDate = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5)),
                                    UserLoginId = reader.GetString(6)
                                });
                        }
                    }
                }
                return rtnParticipants;
            }
            catch (Exception ex)
            {
                // Follows the same failure rule as GetByUserAsync: the error is written to the
                // console and null is returned.
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        // -------------------------------------------------------------
        // INSERT
        // -------------------------------------------------------------
        public async Task<string> InsertAsync(Participant p)
        {
            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();
                string sql = @"
                INSERT INTO participants (
                    user_id,
                    pid,
                    participant_fname,
                    participant_lname,
                    participant_highscore,
                    inactive,
                    create_date
                )
                VALUES (
                    @uid,
                    @pid,
                    @fname,
                    @lname,
                    @highscore,
                    @inactive,
                    @created
                );";

                // The scalar result is discarded; the pid comes from the caller and is not
                // generated here. A null HighScore is stored as 0.00. Inactive is passed on
                // unchanged, so null is stored as NULL, which Map later reads as 0. create_date is
                // the current local time, not p.CreateDate.
                await Connection.ExecuteScalarAsync<long>(sql, new
                {
                    uid = p.UserId,
                    pid = p.Pid,
                    fname = p.FirstName,
                    lname = p.LastName,
                    highscore = p.HighScore ?? 0.00,
                    inactive = p.Inactive == 0 ? 0 : p.Inactive,
                    created = DateTime.Now
                });
                // Update remote DB if needed
                if (DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)
                    await insertParticipant(p.Pid);
            }

            // Returns the caller's pid unchanged, whether or not the remote push ran.
            return p.Pid;
        }

        /// <summary>
        /// Writes nothing locally. When the remote flags are off it does nothing at all and still
        /// returns p.Pid.
        /// </summary>
        public async Task<string> InsertShareAsync(string newSharedEid, Participant p)
        {
            // Update remote DB if needed
            if (DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)
                await insertSharedParticipant(newSharedEid, p);

            return p.Pid;
        }
        // -------------------------------------------------------------
        // UPDATE
        // -------------------------------------------------------------
        public async Task<int> UpdateAsync(Participant p)
        {
            // Matches on both pid and user_id. A user_id that does not match updates no row, yet
            // the remote step still runs and 1 is still returned.
            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"
                UPDATE participants
                SET participant_fname = $fname,
                    participant_lname = $lname,
                    participant_highscore = $highscore,
                    inactive = $inactive
                WHERE pid = $pid
                  AND user_id = $uid;";

                    cmd.Parameters.AddWithValue("$pid", p.Pid);
                    cmd.Parameters.AddWithValue("$uid", p.UserId);
                    cmd.Parameters.AddWithValue("$fname", p.FirstName);
                    cmd.Parameters.AddWithValue("$lname", p.LastName);
                    // A null HighScore or Inactive is stored as 0 here, unlike InsertAsync, which
                    // keeps a null Inactive as NULL.
                    cmd.Parameters.AddWithValue("$highscore", p.HighScore ?? 0.00);
                    cmd.Parameters.AddWithValue("$inactive", p.Inactive ?? 0);
                    // After the local update, changeParticipant sends only the names to the remote
                    // side, read back from the local row by pid.
                    await cmd.ExecuteNonQueryAsync();
                    // Update remote DB if needed
                    if (DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)
                        await changeParticipant(p.Pid);
                }
            }
            // Returns 1 whatever the affected-row count from ExecuteNonQueryAsync was.
            return 1;
        }

        // -------------------------------------------------------------
        // UPDATE NAME ONLY
        // -------------------------------------------------------------
        public async Task<int> ChangeNameAsync(string userId, string pid, string firstName, string lastName)
        {
            // Changes only the two name columns; highscore and inactive are left as they are. The
            // row must match both pid and userId.
            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();
                using (var cmd = Connection.CreateCommand())

                {
                    cmd.CommandText = @"
                UPDATE participants
                SET participant_fname = $fname,
                    participant_lname = $lname
                WHERE pid = $pid
                  AND user_id = $uid;";

                    cmd.Parameters.AddWithValue("$pid", pid);
                    cmd.Parameters.AddWithValue("$uid", userId);
                    cmd.Parameters.AddWithValue("$fname", firstName);
                    cmd.Parameters.AddWithValue("$lname", lastName);

                    // As in UpdateAsync, the remote name push follows the local write and reads
                    // the row back, so it sees the new names.
                    await cmd.ExecuteNonQueryAsync();
                    // Update remote DB if needed
                    if (DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)
                        await changeParticipant(pid);
                }
            }

            return 1;
        }

        // -------------------------------------------------------------
        // DELETE
        // -------------------------------------------------------------
        public async Task<int> DeleteAsync(string userId, string pid)
        {
            // Deletes only a row owned by userId. The delete stays local, with no remote call, and
            // 1 is returned even when no row matched.
            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"
                DELETE FROM participants
                WHERE pid = $pid
                  AND user_id = $uid;";

                    cmd.Parameters.AddWithValue("$pid", pid);
                    cmd.Parameters.AddWithValue("$uid", userId);

                    await cmd.ExecuteNonQueryAsync();
                }

                return 1;
            }
        }

        /// <summary>
        /// Deletes by pid alone, across all users, and binds pid as an integer value; it always
        /// returns 1.
        /// </summary>
        public async Task<int> DeleteByIdAsync(int pid)
        {
            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"DELETE FROM participants WHERE pid = $pid;";
                    cmd.Parameters.AddWithValue("$pid", pid);

                    await cmd.ExecuteNonQueryAsync();
                }

                return 1;
            }
        }

        /// <summary>
        /// Copies every active remote entry of OldUserID into the local database through
        /// InsertAsync. Each insert can also push the entry back to the remote side when the remote
        /// flags allow it. A failed load, or a failed insert, stops the loop, keeps the rows already
        /// written, and returns the exception message.
        /// </summary>
        public async Task<string> importAllParticipants(string OldUserID)
        {
            try
            {
                // The whole remote list is loaded before any local insert starts.
                List<Participant> lParticipants = await getAllParticipants(OldUserID);

                foreach(Participant p  in lParticipants)
                {
                    // Inserts are awaited one at a time, so each row's remote push completes
                    // before the next local insert starts.
                    await InsertAsync(p);
                }

            }
            catch(Exception ex)
            {
                return ex.Message;
            }

            // "okay" means success; any other return value is an exception message.
            return "okay";
        }

        public async Task<string> GetIdByFullNameAsync(string userId, string firstName, string lastName)
        {
            // Matches user id and both names exactly. LIMIT 1 has no ORDER BY, so when two
            // participants share a full name, the query does not fix which pid comes back.
            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = @"
                SELECT pid
                FROM participants
                WHERE user_id = $uid
                  AND participant_fname = $fname
                  AND participant_lname = $lname
                LIMIT 1;";

                    cmd.Parameters.AddWithValue("$uid", userId);
                    cmd.Parameters.AddWithValue("$fname", firstName);
                    cmd.Parameters.AddWithValue("$lname", lastName);

                    object result = await cmd.ExecuteScalarAsync();

                    // Null means no matching row or a NULL pid.
                    if (result == null || result == DBNull.Value)
                        return null;

                    // The cast expects pid stored as text; an integer value arrives as a long and
                    // would throw InvalidCastException.
                    return (string)result;
                }
            }
        }

        /// <summary>
        /// Dapper maps the procedure's columns to Participant by name. _inactive is always 0. On
        /// failure it logs and passes the error on.
        /// </summary>
        private async Task<List<Participant>> getAllParticipants(string OldUserID)
        {
            try
            {
                FileStuff.insertLog("In DB Participants");
                // Uses the MySQL connection string in DBStuff.dbstuffConn, and the connection is
                // disposed when the block ends.
                using (var my = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    await my.OpenAsync();
                    List<Participant> list = (await my.QueryAsync<Participant>("getAllParticipants", new
                    {
                        _user_id = OldUserID,
                        _inactive = 0
                    }, commandType: CommandType.StoredProcedure)).AsList();
                    FileStuff.insertLog("In DB Participants got list " + list.Count.ToString());
                    return list;
                }
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Failed to load pars: " + ex);
                Console.WriteLine(ex.Message);
                // A bare throw keeps the original stack trace and lets importAllParticipants turn
                // the error into its returned message.
                throw;
            }
        }

        public async Task<List<Participant>> getAllSharedParticipants(string UserID)
        {
            try
            {
                List<Participant> rtnParticipants = new List<Participant>();
                using (var my = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    var sql = $"getSharedAllParticipants";
                    var Command = new MySqlCommand
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandText = sql
                    };
                    // The procedure's _user_id is the logged-in user id held by FileStuff.
                    Command.Parameters.AddWithValue("_user_id", FileStuff.LoggedInUserId);

                    // Open and ExecuteReader are synchronous and block the calling thread until
                    // the query starts; only the row reads are awaited.
                    my.Open();
                    Command.Connection = my;
                    FileStuff.insertLog("In DB Participants Open worked");
                    MySqlDataReader pReader = Command.ExecuteReader();
                    FileStuff.insertLog("In DB Participants Exdecute Raeder worked");
                    while (await pReader.ReadAsync())
                    {
                        // MapShare expects the procedure's columns to be named PType, Pid, UserId,
                        // FirstName, LastName, CreateDate and UserLoginId.
                        rtnParticipants.Add(MapShare(pReader));
                    }

                }
                return rtnParticipants;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // Returns null on failure, whereas getSharedEventParticipants returns an empty
                // list.
                return null;
            }
        }

        public async Task<List<Participant>> getSharedEventParticipants(string UserID, string sharedEventId)
        {
            try
            {
                FileStuff.insertLog("In DB Events");
                using (var my = new MySqlConnection(DBStuff.dbstuffConn))
                {
                    await my.OpenAsync();
                    // Dapper maps the procedure's columns to Participant properties by name, and
                    // columns with no matching property are ignored.
                    List<Participant> list = (await my.QueryAsync<Participant>("selectSharedParticipants", new
                    {
                        _user_id = UserID,
                        _shared_event_id = sharedEventId
                    }, commandType: CommandType.StoredProcedure)).AsList();
                    FileStuff.insertLog("In DB Events got list " + list.Count.ToString());
                    return list;
                }
            }
            catch (Exception ex)
            {
                FileStuff.insertLog("Failed to load pars: " + ex);
                Console.WriteLine(ex.Message);
                // Returns an empty list on failure, so a caller cannot tell a failed load from an
                // event with no shared participants except through the log.
                return new List<Participant>();
            }
        }

        private async Task changeParticipant(string pid)
        {
            // Reloads the local row so the names sent are the ones just stored; an unknown pid
            // makes lclParcip null and the next statement throws.
            Participant lclParcip = await GetByIdAsync(pid);
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                // Sends only the two names, keyed by the logged-in user's id rather than the row's
                // UserId. The two nulls are the transaction and the command timeout.
                await my.ExecuteAsync("changeParticipant",
                    new { _user_id = FileStuff.LoggedInUserId, _pid = pid, _fname = lclParcip.FirstName, _lname = lclParcip.LastName },
                        null, null, CommandType.StoredProcedure);
            }
        }

        private async Task<int> deleteParticipant(int pid)
        {
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                // Returns the affected-row count reported by the deleteParticipant procedure,
                // keyed by the logged-in user and an integer pid.
                return await my.ExecuteAsync("deleteParticipant",
                    new { _user_id = FileStuff.LoggedInUserId, _pid = pid },
                        null, null, CommandType.StoredProcedure);
            }
        }

        private async Task insertParticipant(string pid)
        {
            // Reloads the row just inserted, so its values are the ones actually stored, with
            // Map's null handling applied.
            Participant lclPart = await GetByIdAsync(pid);
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                var parameters = new DynamicParameters();
                parameters.Add("_user_id", FileStuff.LoggedInUserId);
                parameters.Add("_fname", lclPart.FirstName);
                parameters.Add("_lname", lclPart.LastName);
                // The remote high score always starts at 0, whatever the local value is.
                parameters.Add("_highscore", 0);
                parameters.Add("_pid", lclPart.Pid);
                // Comes from Map, so a NULL inactive stored locally is sent as 0.
                parameters.Add("_inactive", lclPart.Inactive);

                await my.ExecuteAsync("insertparticipant", parameters,
                        null, null, CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Uses the Participant exactly as passed, with no local reload, and takes the user id from
        /// par.UserId rather than the logged-in user. It is static because it touches no repository
        /// state.
        /// </summary>
        private static async Task insertSharedParticipant(string shared_eid, Participant par)
        {
            using (var my = new MySqlConnection(DBStuff.dbstuffConn))
            {
                await my.OpenAsync();
                await my.ExecuteAsync("insertSharedParticipant",
                    new
                    {
                        _shared_pid = par.SharedPid,
                        _user_id = par.UserId,
                        _par_pid = par.Pid,
                        _inactive = par.Inactive,
                        _shared_eid = shared_eid
                    },
                        null, null, CommandType.StoredProcedure);
            }
        }
    }
}
