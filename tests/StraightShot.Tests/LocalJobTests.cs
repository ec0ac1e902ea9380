using System.Text.RegularExpressions;

namespace StraightShot.Tests;

/// <summary>The Actions tab's jobs on the device: participants, a new event, scoring, the game
/// files, sync, clear, statistics and the database address.</summary>
public class LocalJobTests
{
    /// <summary>A registered, logged-in user whose owner participant is Pat Aaa.</summary>
    static AppHost Registered()
    {
        var app = new AppHost();
        // Unique appends eight characters of a new GUID, so each test's login differs in the
        // shared server database.
        app.Register("Pat", "Aaa", AppHost.Unique("pat") + "@example.com", "pw");
        return app;
    }

    /// <summary>The owner plays 2 rounds of 2 arrows: a miss and a 4 with a retry to another 4
    /// (round 1-T1), then two 3s.</summary>
    static readonly string[] OwnerGame =
    {
        "tab Actions", "tap NewEvent", "type numRounds 2", "type numArrows 2", "tap btnEventAction",
        "tap Miss", "tap Ring 4", "tap btnNext", "tap Ring 4", "tap btnNext",
        "tap Ring 3", "tap Ring 3", "tap btnNext", "Close", "show", "tap Done",
    };

    [Fact]
    public void Participants_add_change_delete_reset_and_download()
    {
        var app = Registered();
        // The output is split at each echoed "> show". shows[0] is everything before the first
        // show, and shows[k] runs from the k-th show up to the next one, so it also holds the
        // alerts raised by commands typed after that show.
        string[] shows = app.Run(
            "tab Actions", "tap Participants", "show",
            "type txtFirstName Robin", "type txtLastName Zed", "tap btnProcess", "Continue", "show",
            "tap lblFname2", "show",
            "type txtFirstName Rob", "tap btnProcess", "Continue", "show",
            "tap chkDelete2", "show", "tap btnProcess", "Continue", "show",
            "tap lblFname1", "tap reset_96.png", "show",
            "tap Add/Change/Delete", "Continue").Split("> show");

        Assert.Contains("Label lblFname1: Pat", shows[1]);
        // The add alert is raised after the first show, so it lands in shows[1], not shows[2].
        Assert.Contains("ALERT New participant: The participant Robin Zed has been added to the cloud", shows[1]);
        Assert.Contains("Label lblFname2: Robin", shows[2]);
        // An empty Entry prints nothing after its colon. The \r is removed so the check holds with
        // either line ending.
        Assert.Contains("Entry txtFirstName: \n", shows[2].Replace("\r", ""));
        // Robin must be listed once, so processing the add did not leave a duplicate row.
        Assert.Single(Regex.Matches(shows[2], "Label lblFname2"));
        Assert.Contains("Entry txtFirstName: Robin", shows[3]);
        Assert.Contains("Button btnProcess: Chg", shows[3]);
        Assert.Contains("Label lblFname2: Rob\n", shows[4].Replace("\r", ""));
        // Ticking chkDelete2 turns the process button to Del, and processing then flags Rob
        // inactive instead of removing him.
        Assert.Contains("Button btnProcess: Del", shows[5]);
        Assert.Contains("The participant Rob Zed has been flagged Inactive", shows[5]);
        Assert.Contains("Label lblFname2: Rob (disabled)", shows[6]);
        Assert.Contains("CheckBox chkDelete2: [ ] (disabled)", shows[6]);
        // Tapping lblFname1 and then the image found by its file name reset_96.png puts the form
        // back to Add with empty fields. The download alert from the Add/Change/Delete tap follows
        // the last show, so it falls in shows[7].
        Assert.Contains("Button btnProcess: Add", shows[7]);
        Assert.Contains("Entry txtFirstName: \n", shows[7].Replace("\r", ""));
        Assert.Contains("All 1 active participants have been downloaded to the mobile device", shows[7]);
        // The first field of participants.txt is dropped and the rest must be exactly Pat|Aaa, so
        // the inactive Rob is not downloaded.
        Assert.Equal("Pat|Aaa", string.Join("|", app.ReadFile("participants.txt").Trim().Split('|')[1..]));
    }

    [Fact]
    public void New_event_builds_the_game_name_and_needs_a_participant()
    {
        var app = Registered();
        string[] shows = app.Run(
            "tab Actions", "tap NewEvent", "show",
            "pick pickEventTypes 1", "type GameDistance 20", "type numRounds 3", "show",
            "tap lblAddParcips", "show", "tap check0", "tap lblAddParcips", "tap btnEventAction", "Continue",
            "tap lblAddParcips", "tap check0", "tap lblAddParcips", "type numArrows", "tap btnEventAction", "Continue",
            "type numArrows 4", "tap btnEventAction", "show").Split("> show");

        // The default name reads 7M-F-4- plus date and time. After picking type index 1, distance
        // 20 and 3 rounds it reads 20M-T-3-, so the name follows the picker, the distance and
        // numRounds.
        Assert.Matches(@"Entry GameName: 7M-F-4-\d{4}-\d\d-\d\d \d\d:\d\d", shows[1]);
        Assert.Matches(@"Entry GameName: 20M-T-3-\d{4}-\d\d-\d\d \d\d:\d\d", shows[2]);
        Assert.Contains("CheckBox check0: [x]", shows[3]);
        Assert.Contains("Label label0: (owner)", shows[3]);
        // Unticking the owner gives the first Invalid Event alert. Typing numArrows with no text
        // leaves it empty and gives the second. Both come before the fourth show.
        Assert.Contains("ALERT Invalid Event: At least one participant is rquired for an event.", shows[3]);
        Assert.Contains("ALERT Invalid Event: Distance, arrows and rounds must be whole numbers.", shows[3]);
        Assert.Contains("[EventDetails] Scoring", shows[4]);
        Assert.Matches(@"Label GameTitle: 20M-T-3-.* - 3 rounds", shows[4]);
        // Only the last, valid attempt writes a line to events.txt.
        Assert.Single(app.ReadFile("events.txt").Trim().Split('\n'));
    }

    [Fact]
    public void Scoring_counts_arrows_retries_rotates_and_totals()
    {
        var app = Registered();
        // Robin is added first, so the event has two shooters with the owner first.
        string output = app.Run(
            "tab Actions", "tap Participants", "type txtFirstName Robin", "type txtLastName Zed", "tap btnProcess", "Continue", "back",
            "tap NewEvent", "tap lblAddParcips", "tap check1", "tap lblAddParcips",
            "type numRounds 2", "type numArrows 2", "tap btnEventAction", "show",
            "tap Miss", "tap btnNext", "ReShoot",
            "tap Ring 4", "tap btnNext", "show",
            "tap Ring 4", "tap btnNext", "show",
            "tap Ring 1", "tap Ring 2", "tap btnNext", "show",
            "tap Ring 3", "tap Ring 3", "tap btnNext",
            "tap Ring 4", "tap Ring 4", "tap btnNext", "Close", "show",
            "tap Done", "show");
        string[] shows = output.Split("> show");

        Assert.Contains("Label Shooter: Pat Aaa (2)", shows[1]);
        // btnNext with one of Pat's two arrows untaken raises Arrows Left, which is answered
        // ReShoot. After the next 4, round 1 becomes 1-T1 and Pat shoots once more before Robin.
        Assert.Contains("ALERT Arrows Left: There are still 1 Left to shoot", shows[1]);
        Assert.Contains("Entry eRnd: 1-T1", shows[2]);
        Assert.Contains("Label Shooter: Pat Aaa (1)", shows[2]);
        // Robin follows Pat, and round 2 opens with Pat again.
        Assert.Contains("Label Shooter: Robin Zed (2)", shows[3]);
        Assert.Contains("Label Shooter: Pat Aaa (2)", shows[4]);
        Assert.Contains("Label RoundNum: 2", shows[4]);
        // The last btnNext of round 2 raises Activity Over, answered Close, so it falls in
        // shows[4].
        Assert.Contains("ALERT Activity Over: All Rounds are complete, review scores", shows[4]);
        // Pat's total is 6.666666666666666 + 6 = 12.67, printed as 12.7. Robin's total is 3 + 8 =
        // 11.
        Assert.Equal(2, Regex.Matches(shows[5], "Label: Total").Count);
        Assert.Contains("Label: 12.7", shows[5]);
        Assert.Contains("Label: 11", shows[5]);
        Assert.Contains("Button btnBackToStart: Done", shows[5]);
        Assert.Contains("[ActionPage] Actions", shows[6]);

        Assert.Contains("|P|7|M - Meters", app.ReadFile("events.txt"));
        Assert.Equal(2, app.ReadFile("participants.txt").Trim().Split('\n').Length);
        // The first two fields of each rounds line are dropped. The rest is round, misses, ring 1
        // to ring 4 counts and score. For example, Robin's round 1 of a 1 and a 2 is
        // 1|0|1|1|0|0|3, and Pat's 3 and 3 in round 2 score 6.
        string[] rounds = app.ReadFile("rounds.txt").Trim().Split('\n').Select(l => string.Join("|", l.Trim().Split('|')[2..])).ToArray();
        Assert.Equal(new[] { "1-T1|1|0|0|0|2|6.666666666666666", "1|0|1|1|0|0|3", "2|0|0|0|2|0|6", "2|0|0|0|0|2|8" }, rounds);
    }

    [Fact]
    public void File_data_shows_the_game_files_and_the_database_line()
    {
        var app = Registered();
        app.Run(OwnerGame);
        // LastShow keeps only the final show's lines, up to the next echoed command.
        string show = AppHost.LastShow(app.Run("tab Actions", "tap FileData", "show"));
        Assert.Contains("Label EventsText: " + app.ReadFile("events.txt").Trim(), show);
        Assert.Contains("Label RoundsText: " + app.ReadFile("rounds.txt").Split('\n')[0].Trim(), show);
        Assert.Contains("Label DBIPAddress: App connected to remote database at ip address: 127.0.0.1", show);
    }

    [Fact]
    public void Sync_moves_the_game_files_into_the_database_once()
    {
        var app = Registered();
        app.Run(OwnerGame);
        var saved = new[] { "events.txt", "participants.txt", "rounds.txt" }.ToDictionary(f => f, app.ReadFile);

        // The server fails partway (a round cannot be mirrored): the game files stay for the next sync.
        AppHost.Server("DROP PROCEDURE insertEventResults");
        string failed;
        try { failed = app.Run("tab Actions", "tap SyncData", "Yes", "Continue"); }
        finally { AppHost.Shell("scripts/start-mariadb.sh"); }
        Assert.Contains("ALERT Process Error: PROCEDURE selretix.insertEventResults does not exist", failed);
        Assert.DoesNotContain("Process Complete", failed);
        // The failed sync must leave all three game files exactly as saved.
        Assert.All(saved, file => Assert.Equal(file.Value, app.ReadFile(file.Key)));

        string output = app.Run("tab Actions", "tap SyncData", "Yes", "Continue");
        Assert.Contains("Events: 1\r\nParticipants: 1\r\nDetails: 2", output);
        Assert.False(app.Has("events.txt") || app.Has("participants.txt") || app.Has("rounds.txt"));
        Assert.Equal(1, app.Local("SELECT count(*) FROM events"));
        Assert.Equal(1, app.Local("SELECT count(*) FROM participants"));
        Assert.Equal(2, app.Local("SELECT count(*) FROM events_detail"));
        // Round 1-T1 arrives as one detail row with ring1 = 1 for its miss and ring5 = 2 for its
        // two 4s, so these columns run one ahead of the ring numbers.
        Assert.Equal(1, app.Local("SELECT count(*) FROM events_detail WHERE shoot_round = '1-T1' AND ring1 = 1 AND ring5 = 2"));

        // The same files are written back and synced again, and the counts must stay 1, 1 and 2,
        // so a repeated sync adds no duplicate rows.
        foreach (var (file, text) in saved) File.WriteAllText(Path.Combine(app.Data, file), text);
        app.Run("tab Actions", "tap SyncData", "Yes", "Continue");
        Assert.Equal(1, app.Local("SELECT count(*) FROM events"));
        Assert.Equal(1, app.Local("SELECT count(*) FROM participants"));
        Assert.Equal(2, app.Local("SELECT count(*) FROM events_detail"));
    }

    [Fact]
    public void Clear_data_deletes_the_game_files()
    {
        var app = Registered();
        app.Run(OwnerGame);
        Assert.True(app.Has("rounds.txt"));
        Assert.Contains("ALERT Process Complete: Game files have been deleted", app.Run("tab Actions", "tap ClearData", "Continue"));
        Assert.False(app.Has("events.txt") || app.Has("participants.txt") || app.Has("rounds.txt"));
    }

    [Fact]
    public void Statistics_chart_and_report_the_synced_rounds()
    {
        var app = Registered();
        app.Run(OwnerGame);
        app.Run("tab Actions", "tap SyncData", "Yes", "Continue");

        // The first LoadButton with no option picked raises Pick Stat Option, answered OK before
        // any show, so it is checked in shows[0]. sqlFilter is typed empty in both runs.
        string output = app.Run("tab Actions", "tap ViewScores", "tap LoadButton", "OK", "type sqlFilter",
            "pick StatsPicker 0", "tap LoadButton", "show", "pick StatsPicker 1", "tap LoadButton", "show",
            "pick StatsPicker 2", "tap LoadButton", "show", "pick StatsPicker 3", "tap LoadButton", "show",
            "pick StatsPicker 4", "tap LoadButton");
        // Options 4 and 5 both write stats.html, so the detail report is read before the second
        // run overwrites it with the summary.
        string detail = app.ReadFile("stats.html");
        output += app.Run("tab Actions", "tap ViewScores", "type sqlFilter", "pick StatsPicker 5", "tap LoadButton");
        string summary = app.ReadFile("stats.html");
        string[] shows = output.Split("> show");

        Assert.Contains("ALERT Pick Stat Option: Please select a Stat Option.", shows[0]);
        // Options 0 and 1 chart the owner's five arrows: 1 miss, two 3s and two 4s. As percentages
        // that is 20/40/40, and as counts it is 1/2/2.
        Assert.Contains("DonutChart Missed = 20, Ring 1 = 0, Ring 2 = 0, Ring 3 = 40, Ring 4 = 40", shows[1]);
        Assert.Contains("DonutChart Missed = 1, Ring 1 = 0, Ring 2 = 0, Ring 3 = 2, Ring 4 = 2", shows[2]);
        Assert.Contains("LineChart 6.33", shows[3]);
        Assert.Contains("LineChart 12.67 = ", shows[4]);
        Assert.Contains("OPEN " + Path.Combine(app.Data, "stats.html"), output);
        Assert.Contains("<h2>Participant Statistics - Details By Event</h2>", detail);
        Assert.Contains("<td>Pat Aaa</td><td>1-T1</td><td>1</td><td>0</td><td>0</td><td>0</td><td>2</td><td>6.67</td>", detail);
        Assert.Contains("<td>Pat Aaa</td><td>2</td><td>0</td><td>0</td><td>0</td><td>2</td><td>0</td><td>6.00</td>", detail);
        Assert.Contains("<h2>Participant Statistics - Summary By Event</h2>", summary);
        // The summary row shows 2 rounds, 1 miss, no 1s or 2s, two 3s and two 4s. Its total is
        // 6.67 + 6 = 12.67, followed by 6.33 and 6.67, the figures the line charts start with.
        Assert.Contains("<td>Pat Aaa</td><td>2</td><td>1</td><td>0</td><td>0</td><td>2</td><td>2</td><td>12.67</td><td>6.33</td><td>6.67</td>", summary);
    }

    [Fact]
    public void Database_ip_fields_show_and_change_the_stored_address()
    {
        var app = Registered();
        string stored = "\"db_ip_address\":\"127.0.0.1\"";
        // The new last part 9 is refused and the stored address stays 127.0.0.1. The Reset local
        // data prompt is answered no, so the data is kept.
        string[] refused = app.Run("tap lbldbIPAddress", "type txtNewIP4 9", "tap btnChangeIP", "show",
            "tab Actions", "tap ResetDB", "no", "tap FileData", "show").Split("> show");
        Assert.Contains("lblMessage: Invalid IP address format", refused[1]);
        Assert.Contains("lbldbIPAddress: 127.0.0.1 - selretix", refused[1]);
        Assert.Contains("PROMPT Reset local data:", refused[1]);
        Assert.Contains("Label DBIPAddress: App connected to remote database at ip address: 127.0.0.1", refused[2]);
        Assert.Contains(stored, app.ReadFile("preferences.json"));

        string changed = AppHost.LastShow(new AppHost(app.Data) { Address = "127.0.0.3" }.Run(
            "tap lbldbIPAddress", "type txtNewIP4 1", "tap btnChangeIP", "show"));
        Assert.Contains("lblMessage: Database IP address changed to: 127.0.0.1", changed);
        Assert.Contains("lbldbIPAddress: 127.0.0.1 - selretix", changed);
        Assert.Contains(stored, app.ReadFile("preferences.json"));
    }
}
