/*
 * Stores per-round score rows (ring1 to ring5 plus a summary) in a local SQLite table,
 * events_detail, and copies some of them to a MySQL server through stored procedures. Each local
 * method opens and disposes its own SQLite connection from CreateConnection, and Map turns any
 * selected row into an EventDetail by column name. InsertAsync links the two stores: after the
 * local write, when the DBStuff flags show a remote login and no local reset, insertRemoteRound
 * reads the row back by user, eid, pid and round and sends it to the server. importAllEventDetails
 * works the other way, pulling every remote row for an old user id and inserting each one locally
 * through InsertAsync. The remote methods use Dapper over a MySqlConnection built from
 * DBStuff.dbstuffConn.
 */
using Microsoft.Data.Sqlite;
using SelreTix.Data.Models;
using StraightShot.Services;
using MySqlConnector;
using Dapper;
using System.Net.NetworkInformation;

namespace SelreTix.Data.Repositories
{
  public class EventDetailRepository : RepositoryBase
  {
    public EventDetailRepository() { }

    /// <summary>
    /// Looks columns up by name, so callers may select them in any order; GetRoundByCompositeAsync
    /// lists eid_id last. eid_id, user_id and eid are read with no null check, so those columns
    /// must be non-null in every row read. The other fields become null when the column holds SQL
    /// NULL.
    /// </summary>
    private EventDetail Map(SqliteDataReader reader)
    {
      int eidIdx = reader.GetOrdinal("eid_id");
      int userIdx = reader.GetOrdinal("user_id");
      int eidNumIdx = reader.GetOrdinal("eid");
      int pidIdx = reader.GetOrdinal("pid");
      int roundIdx = reader.GetOrdinal("shoot_round");
      int ring1Idx = reader.GetOrdinal("ring1");
      int ring2Idx = reader.GetOrdinal("ring2");
      int ring3Idx = reader.GetOrdinal("ring3");
      int ring4Idx = reader.GetOrdinal("ring4");
      int ring5Idx = reader.GetOrdinal("ring5");
      int summaryIdx = reader.GetOrdinal("round_summary");
      int createdIdx = reader.GetOrdinal("date_created");

      // date_created is stored as text and read back with DateTime.Parse. InsertAsync and
      // UpdateAsync write it as yyyy-MM-dd HH:mm:ss, so any other writer must use a format Parse
      // accepts.
      return new EventDetail
      {
        EidId = reader.GetString(eidIdx),  // String
        UserId = reader.GetString(userIdx),  // String
        Eid = reader.GetString(eidNumIdx),  // String
        Pid = reader.IsDBNull(pidIdx)? null : reader.GetString(pidIdx),
        ShootRound = reader.IsDBNull(roundIdx) ? null : reader.GetString(roundIdx),
        Ring1 = reader.IsDBNull(ring1Idx)
                  ? null
                  : reader.GetInt32(ring1Idx),
        Ring2 = reader.IsDBNull(ring2Idx)
                  ? null
                  : reader.GetInt32(ring2Idx),
        Ring3 = reader.IsDBNull(ring3Idx)
                  ? null
                  : reader.GetInt32(ring3Idx),
        Ring4 = reader.IsDBNull(ring4Idx)
                  ? null
                  : reader.GetInt32(ring4Idx),
        Ring5 = reader.IsDBNull(ring5Idx)
                  ? null
                  : reader.GetInt32(ring5Idx),
        RoundSummary = reader.IsDBNull(summaryIdx)
                          ? null
                          : reader.GetDouble(summaryIdx),
        DateCreated = reader.IsDBNull(createdIdx)
                          ? null
                          : DateTime.Parse(reader.GetString(createdIdx))
      };
    }

    // ----------------------------------------------------------------
    // READ by PK
    // ----------------------------------------------------------------
    public async Task<EventDetail?> GetByIdAsync(int eidId)
    {
      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = @"
                SELECT eid_id, user_id, eid, pid, shoot_round,
                       ring1, ring2, ring3, ring4, ring5,
                       round_summary, date_created
                FROM events_detail
                WHERE eid_id = $eidId;";
      cmd.Parameters.AddWithValue("$eidId", eidId);

      using var reader = await cmd.ExecuteReaderAsync();
      // Only the first row is read, and the method returns null instead of throwing when no row
      // matches.
      if (!await reader.ReadAsync()) return null;
      return Map(reader);
    }

    // ----------------------------------------------------------------
    // READ: all details for a given user‐E:ID
    // ----------------------------------------------------------------
    public async Task<IReadOnlyList<EventDetail>> GetByEventAsync(
        string userId,
        int eid,
        int? pid = null,
        string? round = null)
    {
      // The WHERE clause grows with the optional filters. Each condition added here has a
      // parameter added under the same test below, so change both together. For example, pid 3
      // with round null gives "... AND eid = $eid AND pid = $pid ORDER BY ..." and binds three
      // parameters.
      string sql = @"
                SELECT eid_id, user_id, eid, pid, shoot_round,
                       ring1, ring2, ring3, ring4, ring5,
                       round_summary, date_created
                FROM events_detail
                WHERE user_id = $uid
                  AND eid = $eid";
      if (pid.HasValue) sql += " AND pid = $pid";
      // An empty round string counts as no filter, the same as null.
      if (!string.IsNullOrEmpty(round)) sql += " AND shoot_round = $round";
      // Rows come back grouped by round, then by eid_id within a round.
      sql += " ORDER BY shoot_round, eid_id;";

      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = sql;
      cmd.Parameters.AddWithValue("$uid", userId);
      cmd.Parameters.AddWithValue("$eid", eid);
      if (pid.HasValue) cmd.Parameters.AddWithValue("$pid", pid.Value);
      if (!string.IsNullOrEmpty(round)) cmd.Parameters.AddWithValue("$round", round);

      using var reader = await cmd.ExecuteReaderAsync();
      var list = new List<EventDetail>();
      while (await reader.ReadAsync())
        list.Add(Map(reader));
      // An empty list, not null, is returned when nothing matches.
      return list;
    }

    // ----------------------------------------------------------------
    // CREATE
    // ----------------------------------------------------------------
    public async Task<int> InsertAsync(EventDetail detail)
    {
      // Null optional fields are bound as DBNull so SQLite stores NULL. The caller supplies
      // eid_id, which may itself be null.
      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = @"
                INSERT INTO events_detail (
                    user_id,
                    eid,
                    pid,
                    shoot_round,
                    ring1,
                    ring2,
                    ring3,
                    ring4,
                    ring5,
                    round_summary,
                    date_created,
                    eid_id
                )
                VALUES (
                    $uid,
                    $eid,
                    $pid,
                    $round,
                    $ring1,
                    $ring2,
                    $ring3,
                    $ring4,
                    $ring5,
                    $summary,
                    $created,
                    $eid_id
                );";
      cmd.Parameters.AddWithValue("$uid", detail.UserId);
      cmd.Parameters.AddWithValue("$eid", detail.Eid);
      cmd.Parameters.AddWithValue("$pid", detail.Pid ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$round", detail.ShootRound ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring1", detail.Ring1 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring2", detail.Ring2 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring3", detail.Ring3 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring4", detail.Ring4 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring5", detail.Ring5 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$summary", detail.RoundSummary ?? (object)DBNull.Value);
      // A missing DateCreated falls back to the current UTC time, written as text in the format
      // Map parses.
      cmd.Parameters.AddWithValue("$created", (detail.DateCreated ?? DateTime.UtcNow)
                                                .ToString("yyyy-MM-dd HH:mm:ss"));
      cmd.Parameters.AddWithValue("$eid_id", detail.EidId ?? (object)DBNull.Value);
      await cmd.ExecuteNonQueryAsync();

      // The remote copy is pushed only when a remote user is logged in and no local reset is
      // running. It must come after the local INSERT, because insertRemoteRound reads the row back
      // from SQLite. If the remote step throws, the exception leaves InsertAsync but the local row
      // stays written.
      if(DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)
      {
        await insertRemoteRound(detail.UserId, detail.Eid, detail.Pid, detail.ShootRound);
      }


      // Return the new row id:
      using var idCmd = Connection.CreateCommand();
      // last_insert_rowid is kept per connection, so it must run on the same connection as the
      // INSERT. The remote step opens its own connections and does not change it. Convert.ToInt32
      // narrows SQLite's 64-bit rowid to int.
      idCmd.CommandText = "SELECT last_insert_rowid();";
      return Convert.ToInt32(await idCmd.ExecuteScalarAsync());
    }

    // ----------------------------------------------------------------
    // UPDATE
    // ----------------------------------------------------------------
    public async Task<int> UpdateAsync(EventDetail detail)
    {
      // Rows are matched on eid_id, user_id and eid together, so this method never changes those
      // three columns.
      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = @"
                UPDATE events_detail
                SET pid = $pid,
                    shoot_round = $round,
                    ring1 = $ring1,
                    ring2 = $ring2,
                    ring3 = $ring3,
                    ring4 = $ring4,
                    ring5 = $ring5,
                    round_summary = $summary,
                    date_created = $created
                WHERE eid_id = $eidId
                  AND user_id = $uid
                  AND eid = $eid;";
      cmd.Parameters.AddWithValue("$eidId", detail.EidId);
      cmd.Parameters.AddWithValue("$uid", detail.UserId);
      cmd.Parameters.AddWithValue("$eid", detail.Eid);
      cmd.Parameters.AddWithValue("$pid", detail.Pid ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$round", detail.ShootRound ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring1", detail.Ring1 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring2", detail.Ring2 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring3", detail.Ring3 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring4", detail.Ring4 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$ring5", detail.Ring5 ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$summary", detail.RoundSummary ?? (object)DBNull.Value);
      cmd.Parameters.AddWithValue("$created", (detail.DateCreated ?? DateTime.UtcNow)
                                                .ToString("yyyy-MM-dd HH:mm:ss"));

      // Returns the number of rows updated, which is 0 when no row matches all three keys. A null
      // DateCreated replaces the stored date with the current UTC time.
      return await cmd.ExecuteNonQueryAsync();
    }

    // ----------------------------------------------------------------
    // DELETE by eid_id
    // ----------------------------------------------------------------
    public async Task<int> DeleteAsync(int eidId)
    {
      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = @"
                DELETE FROM events_detail
                WHERE eid_id = $eidId;";
      cmd.Parameters.AddWithValue("$eidId", eidId);

      // Returns the number of rows removed, 0 when no row has that eid_id.
      return await cmd.ExecuteNonQueryAsync();
    }

    // ----------------------------------------------------------------
    // DELETE all for a user+eid
    // ----------------------------------------------------------------
    public async Task<int> DeleteByEventAsync(string userId, int eid)
    {
      // Removes every round of one event for one user and returns how many rows went.
      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = @"
                DELETE FROM events_detail
                WHERE user_id = $uid
                  AND eid = $eid;";
      cmd.Parameters.AddWithValue("$uid", userId);
      cmd.Parameters.AddWithValue("$eid", eid);

      return await cmd.ExecuteNonQueryAsync();
    }

    public async Task<string> importAllEventDetails(string OldUserID)
    {
      // Rows are inserted one at a time with no transaction, so if an insert fails partway, the
      // earlier rows stay and the exception message is returned. Each row goes through
      // InsertAsync, so while a remote login is active, every imported row is also sent back to
      // the server.
      try
      {
        // Remote load failures are logged inside getAllRemoteEventDetails and passed on, so the
        // method returns their message.
        List<EventDetail> editems = await getAllRemoteEventDetails(OldUserID);

        foreach (EventDetail ed in editems)
        {
          await InsertAsync(ed);
        }
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
      // "okay" marks success; any other string is an error message.
      return "okay";
    }

    public async Task<string> GetIdByCompositeAsync(
      string userId,
      string eid,
      string pid,
      string round )
    {
      // Returns the eid_id of a row matching all four key fields. If several rows match, LIMIT 1
      // with no ORDER BY gives whichever row SQLite yields first.
      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = @"
                SELECT eid_id
                FROM events_detail
                WHERE user_id = $uid
                  AND eid = $eid
                  AND pid = $pid
                  AND shoot_round = $round
                LIMIT 1;";

      cmd.Parameters.AddWithValue("$uid", userId);
      cmd.Parameters.AddWithValue("$eid", eid);
      cmd.Parameters.AddWithValue("$pid", pid);
      cmd.Parameters.AddWithValue("$round", round);

      var result = await cmd.ExecuteScalarAsync();

      // Both "no row" and a NULL eid_id give null.
      if (result == null || result == DBNull.Value)
        return null; // not found

      // The direct cast requires eid_id to come back from SQLite as text.
      return (string)result;
    }

    public async Task<EventDetail?> GetRoundByCompositeAsync(string userId, string eid, string pid, string round)
    {
      // Uses the same four-field lookup as GetIdByCompositeAsync but returns the whole row through
      // Map, or null when nothing matches.
      using var Connection = CreateConnection();
      await Connection.OpenAsync();

      using var cmd = Connection.CreateCommand();
      cmd.CommandText = @"
                SELECT user_id,
                    eid,
                    pid,
                    shoot_round,
                    ring1,
                    ring2,
                    ring3,
                    ring4,
                    ring5,
                    round_summary,
                    date_created,
                    eid_id
                FROM events_detail
                WHERE user_id = $uid
                  AND eid = $eid
                  AND pid = $pid
                  AND shoot_round = $round
                LIMIT 1;";

      cmd.Parameters.AddWithValue("$uid", userId);
      cmd.Parameters.AddWithValue("$eid", eid);
      cmd.Parameters.AddWithValue("$pid", pid);
      cmd.Parameters.AddWithValue("$round", round);

      using var reader = await cmd.ExecuteReaderAsync();

      if (!await reader.ReadAsync())
        return null;   // no detail found

      return Map(reader);
    }


    public async Task insertRemoteRound(string userId, string Eid, string Pid, string Round)
    {
      // Reading the local row back means the server gets the stored values, including the date
      // default and eid_id. A row with this key must already exist, which InsertAsync ensures by
      // calling this only after its insert.
      EventDetail lclRound = await this.GetRoundByCompositeAsync(userId, Eid, Pid, Round);

      using (MySqlConnection my = new MySqlConnection(DBStuff.dbstuffConn))
      {
        await my.OpenAsync();
        // Dapper passes the anonymous object's properties as stored procedure parameters by name,
        // so each p_ name must match the procedure. date_created is not sent.
        await my.ExecuteAsync("insertEventResults", new
        {
          p_EideId = lclRound.EidId,
          p_userID = lclRound.UserId,
          p_Eid = lclRound.Eid,
          p_Pid = lclRound.Pid,
          p_ShootRound = lclRound.ShootRound,
          p_Ring1 = lclRound.Ring1,
          p_Ring2 = lclRound.Ring2,
          p_Ring3 = lclRound.Ring3,
          p_Ring4 = lclRound.Ring4,
          p_Ring5 = lclRound.Ring5,
          p_RoundSummary = lclRound.RoundSummary
        }, 
        commandType: System.Data.CommandType.StoredProcedure);
      }
    }

    public async Task insertSharedRounds(
      string sharedEventId,
      Dictionary<string, roundScore>
      compEventScores)
    {
      // One connection serves every entry, with one stored procedure call per dictionary value;
      // the keys are not used. There is no transaction, so a failure leaves the entries already
      // sent in place. An empty dictionary only opens and closes the connection.
      using (MySqlConnection my = new MySqlConnection(DBStuff.dbstuffConn))
      {
        await my.OpenAsync();
        foreach (var kvp in compEventScores)
        {
          var r = kvp.Value;

          await my.ExecuteAsync(
              "insertShared_EventDetails",
              new
              {
                p_sharedEventId = sharedEventId,
                p_pid = r.pid,
                p_shootRound = r.round,
                p_missing = r.missing,
                p_ring1 = r.ring1,
                p_ring2 = r.ring2,
                p_ring3 = r.ring3,
                p_ring4 = r.ring4,
                p_roundSummary = r.summaryscore
              },
              commandType: System.Data.CommandType.StoredProcedure
          );
        }
      }
    }



    /// <summary>
    /// Looks up a value on the server for the logged-in user in FileStuff.LoggedInUserId.
    /// </summary>
    public static async Task<int> selectEventDetails(int eid, int pid, string round)
    {
      using (MySqlConnection my = new MySqlConnection(DBStuff.dbstuffConn))
      {
        // OpenAsync sits outside the try, so connection failures reach the caller. A failing
        // query, no row and a NULL result all give -1.
        await my.OpenAsync();
        try
        {
          return await my.QueryFirstOrDefaultAsync<int?>(
              "selectEventDetails",
              new
              {
                p_userID = FileStuff.LoggedInUserId,
                p_eid = eid,
                p_pid = pid,
                p_round = round
              },
              commandType: System.Data.CommandType.StoredProcedure) ?? -1;
        }
        catch
        {
          return -1;
        }
      }
    }


    private async Task<List<EventDetail>> getAllRemoteEventDetails(string OldUserID)
    {
      try
      {
        FileStuff.insertLog("In DB EventDetails");
        using (MySqlConnection my = new MySqlConnection(DBStuff.dbstuffConn))
        {
          await my.OpenAsync();

          // Dapper maps result columns onto EventDetail properties by matching names.
          var result = await my.QueryAsync<EventDetail>(
              "getAllEventDetails",
              new
              {
                p_OldUserID = OldUserID,
              },
              commandType: System.Data.CommandType.StoredProcedure
          );

          // Any failure below is logged and passed on.
          List<EventDetail> editems = result.AsList();

          FileStuff.insertLog("In DB EventDetails got list " + editems.Count.ToString());
          return editems;
        }
      }
      catch (Exception ex)
      {
        FileStuff.insertLog("Failed to load details: " + ex);
        Console.WriteLine(ex.Message);
        // The bare throw rethrows the same exception with its original stack trace, after logging
        // it in full.
        throw;
      }
    }
  }
}
