/*
 * Stores app users in a local SQLite table and mirrors selected changes to a remote MySQL database
 * through Dapper calls to stored procedures. Local reads build AppUser objects through Map, while
 * remote reads let Dapper map procedure results directly. Writes go to the local table first, and
 * InsertAsync and ChangeDeviceAsync then call the remote procedures when static flags on DBStuff
 * allow it. importUser joins the two sides: it fetches a user remotely by login and inserts that
 * user locally.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using SelreTix.Data.Models;
using StraightShot.Services;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace SelreTix.Data.Repositories;

public class AppUserRepository: RepositoryBase
{
    public AppUserRepository()
    {

    }

    /// <summary>
    /// Ordinals are looked up by column name, so the column order in each SELECT does not matter,
    /// but every one of the nine names must be present or GetOrdinal throws. user_id,
    /// user_first_name and user_login_id are read without null checks. Dates are stored as text and
    /// parsed with DateTime.Parse, which uses the current culture.
    /// </summary>
    private AppUser Map(SqliteDataReader reader)
    {
        int idxUserId = reader.GetOrdinal("user_id");
        int idxUserFirst = reader.GetOrdinal("user_first_name");
        int idxUserLast = reader.GetOrdinal("user_last_name");
        int idxUserLogin = reader.GetOrdinal("user_login_id");
        int idxUserPassword = reader.GetOrdinal("user_password");
        int idxUserInactive = reader.GetOrdinal("user_inactive");
        int idxDeviceGuid = reader.GetOrdinal("device_guid");
        int idxDateCreated = reader.GetOrdinal("date_created");
        int idxDateLastAccessed = reader.GetOrdinal("date_last_accessed");

        AppUser user = new AppUser
        {
            UserId = reader.GetString(idxUserId),
            FirstName = reader.GetString(idxUserFirst),
            LastName = reader.IsDBNull(idxUserLast) ? null : reader.GetString(idxUserLast),
            LoginId = reader.GetString(idxUserLogin),
            Password = reader.IsDBNull(idxUserPassword) ? null : reader.GetString(idxUserPassword),
            Inactive = reader.IsDBNull(idxUserInactive) ? null : reader.GetInt32(idxUserInactive),
            DeviceGuid = reader.IsDBNull(idxDeviceGuid) ? null : reader.GetString(idxDeviceGuid),
            DateCreated = reader.IsDBNull(idxDateCreated)? null : DateTime.Parse(reader.GetString(idxDateCreated)),
            DateLastAccessed = reader.IsDBNull(idxDateLastAccessed)? null : DateTime.Parse(reader.GetString(idxDateLastAccessed))
        };

        return user;
    }

    /// <summary>
    /// Returns null when no row matches. Any exception from opening or reading reaches the caller.
    /// </summary>
    public async Task<AppUser> GetByIdAsync(string userId)
    {
        using var Connection = CreateConnection();
        await Connection.OpenAsync();

        using var cmd = Connection.CreateCommand();
        cmd.CommandText = @"
                SELECT user_id, user_first_name, user_last_name,
                       user_login_id, user_password, user_inactive,
                       device_guid, date_created, date_last_accessed
                FROM app_users
                WHERE user_id = $uid;";
        cmd.Parameters.AddWithValue("$uid", userId);

        using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;

        return Map(reader);
    }

    /// <summary>
    /// Unlike GetByIdAsync, failures while executing or reading are caught and turned into null, so
    /// a missing login and a query error look the same to the caller. Errors from OpenAsync are
    /// outside the try and still propagate.
    /// </summary>
    public async Task<AppUser> GetByLoginIdAsync(string loginId)
    {
        // This placeholder is always replaced before it is returned.
        AppUser user = new AppUser();
        using var Connection = CreateConnection();
        await Connection.OpenAsync();

        using var cmd = Connection.CreateCommand();
        cmd.CommandText = @"
                SELECT user_id, user_first_name, user_last_name,
                       user_login_id, user_password, user_inactive,
                       device_guid, date_created, date_last_accessed
                FROM app_users
                WHERE user_login_id = $login;";
        cmd.Parameters.AddWithValue("$login", loginId);

        try
        {
            using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                user = null;
            else
                user = Map(reader);
        }
        catch (Exception ex)
        {
            return null;
        }
        // Closing here is in addition to the using disposal when the method returns.
        Connection.Close();
        return user;
    }

    /// <summary>
    /// Always returns 1. The last_insert_rowid() value from the scalar query is discarded. Both
    /// timestamps are set to the current UTC time here, so any dates on the passed user are
    /// ignored.
    /// </summary>
    public async Task<int> InsertAsync(AppUser user)
    {
        using var Connection = CreateConnection();
        await Connection.OpenAsync();

        await Connection.ExecuteScalarAsync<long>(
            @"
                INSERT INTO app_users (
                    user_id,
                    user_first_name,
                    user_last_name,
                    user_login_id,
                    user_password,
                    user_inactive,
                    device_guid,
                    date_created,
                    date_last_accessed
                )
                VALUES (
                    @userId,
                    @fname,
                    @lname,
                    @login,
                    @pwd,
                    @inactive,
                    @deviceguid,
                    @created,
                    @lastAccessed
                );
                SELECT last_insert_rowid();",
            new
            {
                userId = user.UserId,
                fname = user.FirstName,
                lname = user.LastName,
                login = user.LoginId,
                pwd = user.Password,
                inactive = user.Inactive,
                deviceguid = user.DeviceGuid, 
                created = DateTime.UtcNow,
                lastAccessed = DateTime.UtcNow
            }
        );
        // The remote copy is pushed only when a remote login is active and no local reset is in
        // progress. insertRemoteAppUser rereads the row just written by its id.
        if(DBStuff.userRemoteLoggedIn && !DBStuff.performingLocalReset)
        {
            await insertRemoteAppUser(user.UserId);
        }

        return 1;
    }

    /// <summary>
    /// The row updated is the one for FileStuff.LoggedInUserId, not a row chosen by the arguments.
    /// LoginId and password overwrite the stored values as given.
    /// </summary>
    public async Task<int> UpdateAccessAsync(string deviceGuid, string LoginId, string password)
    {
        using var Connection = CreateConnection();
        await Connection.OpenAsync();

        using var cmd = Connection.CreateCommand();
        cmd.CommandText = @"
                UPDATE app_users
                SET device_guid = $deviceGuid, user_login_id = $loginId, user_password = $password
                WHERE user_id = $userId;";
        cmd.Parameters.AddWithValue("$deviceGuid", deviceGuid);
        cmd.Parameters.AddWithValue("$userId", FileStuff.LoggedInUserId);
        cmd.Parameters.AddWithValue("$loginId", LoginId);
        cmd.Parameters.AddWithValue("$password", password);
        await cmd.ExecuteNonQueryAsync();

        return 1;
    }

    /// <summary>
    /// Here date_last_accessed is written as a formatted "yyyy-MM-dd HH:mm:ss" string, which Map
    /// later reads back with DateTime.Parse.
    /// </summary>
    public async Task<int> ChangeDeviceAsync(string userId, string deviceGuid)
    {
        using var Connection = CreateConnection();
        await Connection.OpenAsync();

        await Connection.ExecuteScalarAsync<long>(
            @"
                UPDATE app_users
                SET device_guid = @deviceGuid,
                    date_last_accessed = @lastAccessed
                WHERE user_id = @userId;",
            new
            {
                userId = userId,
                lastAccessed =  DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                deviceGuid = deviceGuid
            }
        );
        // Only the remote-login flag is checked here, with no reset check. Errors from
        // changeAppUserDevice are not caught and reach the caller.
        if (DBStuff.userRemoteLoggedIn)
        {
            await changeAppUserDevice(userId, deviceGuid);
        }
        return 1;
    }

    /// <summary>
    /// Returns "okay" on success, or the exception message otherwise. If the remote lookup returns
    /// null, the user.UserId read in InsertAsync throws NullReferenceException, and its message is
    /// what comes back.
    /// </summary>
    public async Task<string> importUser(string loginId)
    {
        try
        {
            AppUser newUser = await getRemoteAppUserByLogin(loginId);
            await InsertAsync(newUser);

        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        return "okay";
    }

    /// <summary>
    /// Rows come back sorted by last name and then first name. An empty table yields an empty list,
    /// not null.
    /// </summary>
    public async Task<IReadOnlyList<AppUser>> GetAllAsync()
    {
        var list = new List<AppUser>();

        using var Connection = CreateConnection();
        await Connection.OpenAsync();

        using var cmd = Connection.CreateCommand();
        cmd.CommandText = @"
                SELECT user_id, user_first_name, user_last_name,
                       user_login_id, user_password, user_inactive,
                       device_guid, date_created, date_last_accessed
                FROM app_users
                ORDER BY user_last_name, user_first_name;";

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            list.Add(Map(reader));

        return list;
    }

    /// <summary>
    /// Always returns 1, whether or not a row was deleted.
    /// </summary>
    public async Task<int> DeleteAsync(string userId)
    {
        using var Connection = CreateConnection();
        await Connection.OpenAsync();

        using var cmd = Connection.CreateCommand();
        cmd.CommandText = @"
                DELETE FROM app_users
                WHERE user_id = $uid;";
        cmd.Parameters.AddWithValue("$uid", userId);
        await cmd.ExecuteNonQueryAsync();

        return 1;
    }

    /// <summary>
    /// Reads the user back from the local table so the remote call gets the stored values. Inactive
    /// and the dates are not sent. A null lookup result throws inside the try and, like any remote
    /// failure, is only written to the console.
    /// </summary>
    public async Task insertRemoteAppUser(string user_id)
    {
        AppUser lcluser = await GetByIdAsync(user_id);
        try
        {
            using var my = new MySqlConnection(DBStuff.dbstuffConn);
            await my.OpenAsync();
            var variables = new DynamicParameters();
            variables.Add("_newguid", lcluser.DeviceGuid);
            variables.Add("_user_id", lcluser.UserId);
            variables.Add("_user_first_name", lcluser.FirstName);
            variables.Add("_user_last_name", lcluser.LastName);
            variables.Add("_user_login_id", lcluser.LoginId);
            variables.Add("_user_password", lcluser.Password);
            // Runs the insertNewAppUser stored procedure. The parameter names carry a leading
            // underscore to match its argument names.
            await my.ExecuteAsync("insertNewAppUser", variables, commandType: System.Data.CommandType.StoredProcedure);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
    }



    /// <summary>
    /// Has no error handling, so connection or procedure failures propagate to ChangeDeviceAsync.
    /// </summary>
    public async Task changeAppUserDevice(string user_id, string device_guid)
    {
        using var my = new MySqlConnection(DBStuff.dbstuffConn);
        await my.OpenAsync();
        var variables = new DynamicParameters();
        variables.Add("_user_id", user_id);
        variables.Add("_device_guid", device_guid);
        await my.ExecuteAsync("changeAppUserDevice", variables, commandType: System.Data.CommandType.StoredProcedure);
    }

    /// <summary>
    /// Dapper's QueryFirstAsync throws when the procedure returns no rows, so an unknown login ends
    /// in the catch and returns null after logging.
    /// </summary>
    public async Task<AppUser> getRemoteAppUserByLogin(string loginid)
    {
        try
        {
            FileStuff.insertLog("In DB appusers");
            using var my = new MySqlConnection(DBStuff.dbstuffConn);
            await my.OpenAsync();
            var variables = new DynamicParameters();
            variables.Add("_user_login_id", loginid);



            AppUser user = await my.QueryFirstAsync<AppUser>("selectAppUser", variables, commandType: System.Data.CommandType.StoredProcedure);
            FileStuff.insertLog("In DB App User got list ");
            return user;
        }
        catch (Exception ex)
        {
            FileStuff.insertLog("Failed to load pars: " + ex.ToString());
            Console.WriteLine(ex.Message);
            return null;
        }

    }

    /// <summary>
    /// Same flow as getRemoteAppUserByLogin but keyed by user id through selectAppUserId. On any
    /// failure it returns an empty AppUser instead of null, so callers cannot test for null to
    /// detect a miss.
    /// </summary>
    public async Task<AppUser> getRemoteAppUser(string userId)
    {
        try
        {
            FileStuff.insertLog("In DB appusers");
            using var my = new MySqlConnection(DBStuff.dbstuffConn);
            await my.OpenAsync();
            var variables = new DynamicParameters();
            variables.Add("_user_id", userId);



            AppUser user = await my.QueryFirstAsync<AppUser>("selectAppUserId", variables, commandType: System.Data.CommandType.StoredProcedure);
            FileStuff.insertLog("In DB App User got list ");
            return user;
        }
        catch (Exception ex)
        {
            FileStuff.insertLog("Failed to load pars: " + ex.ToString());
            Console.WriteLine(ex.Message);
            return new AppUser();
        }

    }

}
