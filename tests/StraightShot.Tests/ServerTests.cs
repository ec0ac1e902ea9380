/*
 * Drives the app through scripted taps against the live database server. Each test then checks the
 * outcome by querying that server and the device's local database directly, covering registration,
 * data sync, moving a user between devices, and Reset DB. Every test builds its own AppHost and
 * keys its server queries on a login made by Unique. The stopped-server test shuts the server down
 * with a shell command and restarts it in a finally block, so the server comes back even when an
 * assertion fails.
 */
namespace StraightShot.Tests;

/// <summary>The jobs that mirror to the MariaDB server on 127.0.0.1 (started by scripts/test.sh).</summary>
public class ServerTests
{
    /// <summary>
    /// The server queries in each test filter on this login, so it must differ between runs for a
    /// query to find only that test's rows.
    /// </summary>
    static string Login(string name) => AppHost.Unique(name) + "@example.com";

    [Fact]
    public void Registering_stores_the_user_and_owner_on_the_server()
    {
        var app = new AppHost();
        string login = Login("reg");
        app.Register("Rae", "Remote", login, "pw");
        Assert.Equal(app.UserId, AppHost.Server("SELECT user_id FROM app_users WHERE user_login_id = @l", ("@l", login)));
        // Registration also creates an owner participant row on the server, and its inactive
        // column is expected to hold 2.
        Assert.Equal(2, Convert.ToInt32(AppHost.Server("SELECT inactive FROM participants WHERE user_id = @u AND participant_fname = 'Rae'", ("@u", app.UserId))));
        Assert.Contains("Rae Remote, you are logged in to the local and remote Database and ready to go!", app.Run("show"));
    }

    [Fact]
    public void Participants_events_and_rounds_are_mirrored_to_the_server()
    {
        var app = new AppHost();
        app.Register("Mia", "Mirror", Login("mir"), "pw");
        // Adds Max Zulu, then taps the second name label and types Moe, which renames that
        // participant as the Zulu query expects. It then scores a one-round, one-arrow event with
        // Ring 2 and syncs, so the server receives all three tables.
        app.Run("tab Actions", "tap Participants", "type txtFirstName Max", "type txtLastName Zulu", "tap btnProcess", "Continue",
            "tap lblFname2", "type txtFirstName Moe", "tap btnProcess", "Continue", "back",
            "tap NewEvent", "type numRounds 1", "type numArrows 1", "tap btnEventAction", "tap Ring 2", "tap btnNext", "Close", "tap Done",
            "tap SyncData", "Yes", "Continue");
        var user = ("@u", (object)app.UserId);
        Assert.Equal("Moe", AppHost.Server("SELECT participant_fname FROM participants WHERE user_id = @u AND participant_lname = 'Zulu'", user));
        Assert.Equal(1L, AppHost.Server("SELECT count(*) FROM events WHERE user_id = @u", user));
        // Tapping Ring 2 is stored as 1 in ring3, so the ring columns sit one above the ring
        // labels; the round is compared as the string '1'.
        Assert.Equal(1, Convert.ToInt32(AppHost.Server("SELECT ring3 FROM events_detail WHERE user_id = @u AND shoot_round = '1'", user)));
    }

    [Fact]
    public void A_user_registered_elsewhere_is_transferred_to_this_device_with_the_right_password()
    {
        string login = Login("mov");
        var first = new AppHost();
        first.Register("Tom", "Transfer", login, "pw");
        // A local function, so the server's device id can be read again after the second device
        // takes over the login.
        string deviceOnServer() => (string)AppHost.Server("SELECT device_guid FROM app_users WHERE user_login_id = @l", ("@l", login));
        string before = deviceOnServer();

        var second = new AppHost();
        string[] fields = { "type txtFirstName Tom", "type txtLastName Transfer", $"type txtSLoginId {login}" };
        // Splitting at "> show" separates the output before the show (the transfer question) from
        // the show itself (the refusal and the Register button still offered).
        string[] shows = second.Run(fields.Concat(new[] { "type txtSPassword bad", "tap btnSignUp", "Yes", "show" }).ToArray()).Split("> show");
        Assert.Contains("ALERT Register User: A user with this login id already exists.  Do you want to transfer user to this device? [Yes/No]", shows[0]);
        Assert.Contains("Sorry, the password entered does not match that of the user.", shows[1]);
        Assert.Contains("Button btnSignUp: Register", shows[1]);

        // A refused transfer leaves this device unregistered, so it can try again after a restart.
        shows = second.Run(new[] { "show" }.Concat(fields).Concat(new[] { "type txtSPassword pw", "tap btnSignUp", "Yes",
            $"type txtLoginId {login}", "type txtPassword pw", "tap Login", "show" }).ToArray()).Split("> show");
        // A new Run starts the app again, so its first show proves the Register button is back
        // after the refusal; the right password then completes the transfer and the login.
        Assert.Contains("Button btnSignUp: Register", shows[1]);
        Assert.Contains("You are logged in to the Database and ready to go!", shows[2]);
        Assert.NotEqual(before, deviceOnServer());
        // The transfer rewrites the server's device id to the one this device keeps in
        // register.txt.
        Assert.Equal(second.ReadFile("register.txt").Trim(), deviceOnServer());
    }

    [Fact]
    public void Reset_db_rebuilds_the_local_database_from_the_server()
    {
        var app = new AppHost();
        app.Register("Rex", "Reset", Login("rst"), "pw");
        app.Run("tab Actions", "tap Participants", "type txtFirstName Ray", "type txtLastName Zorn", "tap btnProcess", "Continue", "back",
            "tap NewEvent", "type numRounds 1", "type numArrows 2", "tap btnEventAction", "tap Ring 4", "tap Ring 1", "tap btnNext", "Close", "tap Done",
            "tap SyncData", "Yes", "Continue");
        string[] tables = { "participants", "events", "events_detail" };
        // Row counts taken before any reset, compared after declining and after accepting.
        var before = tables.Select(t => app.Local($"SELECT count(*) FROM {t}")).ToArray();
        string participantsBefore = AppHost.LastShow(app.Run("tab Actions", "tap Participants", "show"));

        // Answering "no" instead of the password must cancel the reset and leave every local table
        // as it was.
        app.Run("tab Actions", "tap ResetDB", "no");
        Assert.Equal(before, tables.Select(t => app.Local($"SELECT count(*) FROM {t}")).ToArray());

        // The reset runs with the right password, then Nia is added to show the rebuilt database
        // still accepts new participants and mirrors them.
        string output = app.Run("tab Actions", "tap ResetDB", "pw", "Continue", "tap Participants", "show",
            "type txtFirstName Nia", "type txtLastName Zeta", "tap btnProcess", "Continue");
        Assert.Contains("ALERT Process Complete: All local data has been imported from the Cloud and local files reset", output);
        Assert.Equal(participantsBefore, AppHost.LastShow(output));
        // After the rebuild the counts match the earlier ones except for one more participant
        // (Nia), so exactly the synced rows came back.
        Assert.Equal(new[] { before[0] + 1, before[1], before[2] }, tables.Select(t => app.Local($"SELECT count(*) FROM {t}")).ToArray());
        // The Ring 4 and Ring 1 taps return as ring5 and ring2, showing the scores survived the
        // round trip through the server.
        Assert.Equal(1, app.Local("SELECT count(*) FROM events_detail WHERE ring2 = 1 AND ring5 = 1"));
        Assert.Equal(1L, AppHost.Server("SELECT count(*) FROM participants WHERE user_id = @u AND participant_fname = 'Nia'", ("@u", app.UserId)));
        Assert.Contains("Rex Reset, you are logged in to the local and remote Database and ready to go!", app.Run("show"));

        // A user registered while the server was out of reach is on this device alone: nothing is erased.
        var offline = new AppHost { Address = "127.0.0.3" };
        offline.Register("Ola", "Local", Login("loc"), "pw");
        // A second host over the same data folder uses the normal server address, where this user
        // was never stored, and tries the reset there.
        var online = new AppHost(offline.Data);
        Assert.Contains("ALERT Database reset: The user could not be read from the cloud, so local data was not reset.",
            online.Run("tab Actions", "tap ResetDB", "pw", "Continue"));
        // Exactly one user and one participant remain locally, so the refused reset erased and
        // duplicated nothing.
        Assert.Equal(new[] { 1L, 1L }, new[] { "app_users", "participants" }.Select(t => online.Local($"SELECT count(*) FROM {t}")).ToArray());

        // A stored login that neither database knows asks for a login again.
        File.Delete(Path.Combine(online.Data, "selretix.db"));
        Assert.Contains("Label lblMessage: Enter Login Id and password, then tap Go", online.Run("show"));
        // The unmatched login file is removed, not kept for the next start.
        Assert.False(online.Has("userlogin.txt"));
    }
}

/// <summary>With the server stopped: the start, Reset DB, File Data and shared events say so.</summary>
public class ServerStoppedTests
{
    [Fact]
    public void Without_the_server_the_app_runs_locally_and_refuses_server_jobs()
    {
        var app = new AppHost();
        app.Register("Olly", "Offline", AppHost.Unique("off") + "@example.com", "pw");
        // Stops the server, so every connection attempt from here on fails until the finally block
        // restarts it.
        AppHost.Shell("mariadb-admin shutdown");
        try
        {
            // One run covers the start screen, Reset DB, File Data and creating a shared event,
            // and each must report the missing connection.
            string output = app.Run("show", "tab Actions", "tap ResetDB", "Continue", "tap FileData", "show", "back",
                "tap ShareEvent", "tap CreateSharedEventButton", "OK");
            Assert.Contains("You are logged in, but NOT connected to the database.", output);
            Assert.Contains("Label lbldbIPAddress: No Internet Connection", output);
            Assert.Contains("ALERT Syncing Data: The app is not connected to both the local and remote database at this time", output);
            Assert.Contains("Label DBIPAddress: App was unable to connect to remote database at ip address: 127.0.0.1", output);
            Assert.Contains("ALERT Not Logged In: You must have an active remote connection to create a shared event.", output);
        }
        finally
        {
            AppHost.Shell("scripts/start-mariadb.sh");
        }
    }
}
