/*
 * Runs a mail sink process as a class fixture and drives two users, each on their own AppHost,
 * through creating, building and scoring one shared event on the server. Create first opens the
 * participants popup only to learn which checkbox row holds each name. It then replays the
 * creation with those rows, passing through the refusals for too few participants and for no
 * remote one. Mail checks read the sink's log by recipient. In the results test, the second player
 * finishing the round sends final results to both users.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace StraightShot.Tests;

/// <summary>The tests' mail sink (stubs/MailSink) on 127.0.0.1, keeping mail in its own folder.</summary>
public sealed class MailSink : IDisposable
{
    readonly Process process;
    public string Folder { get; } = AppHost.NewFolder();

    public MailSink()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { AppHost.Tool("MailSink"), "--port", AppHost.MailPort.ToString(), "--dir", Folder })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        // Reads the sink's first line of output before returning, so the constructor ends only
        // after the sink has started.
        process.StandardOutput.ReadLine();
    }

    /// <summary>The messages to that address: subject and HTML body.</summary>
    public List<(string Subject, string Body)> To(string address) =>
        (File.Exists(Path.Combine(Folder, "messages.log")) ? File.ReadAllLines(Path.Combine(Folder, "messages.log")) : Array.Empty<string>())
            .Select(l => l.Split('\t')).Where(f => f[1] == address)
            .Select(f => (f[2], File.ReadAllText(Path.Combine(Folder, f[0])))).ToList();

    /// <summary>
    /// Kills the sink together with its child processes when the fixture is disposed.
    /// </summary>
    public void Dispose() => process.Kill(true);
}

/// <summary>Two users play one event through the server, with the invitation and final results mails.</summary>
public class SharedEventTests : IClassFixture<MailSink>
{
    readonly MailSink mail;
    public SharedEventTests(MailSink mail) => this.mail = mail;

    record User(AppHost App, string First, string Last, string Login);

    static User NewUser(string first)
    {
        // The last name comes from Unique, so name matches in popups and mails can only pick this
        // user.
        var user = new User(new AppHost(), first, AppHost.Unique("L"), AppHost.Unique(first.ToLower()) + "@example.com");
        user.App.Register(user.First, user.Last, user.Login, "pw");
        return user;
    }

    /// <summary>The row of the shared participants popup that shows that name.</summary>
    static string CheckOf(string popup, string name) => "check" + Regex.Match(popup, $@"Label label(\d+): {name}").Groups[1].Value;

    /// <summary>A creates a shared event of one round of two arrows with A's owner and B.</summary>
    static (string Output, string Name) Create(User a, User b)
    {
        // This pass only captures the popup listing, to read the row numbers used below.
        string popup = a.App.Run("tab Actions", "tap ShareEvent", "tap CreateSharedEventButton", "tap lblAddParcips", "show");
        // Tries three times in one run. The owner alone fails as too few. Adding the local
        // participant fails for lack of a remote one. Unchecking that participant and checking B
        // then succeeds with two participants.
        string output = popup + a.App.Run("tab Actions", "tap ShareEvent", "tap CreateSharedEventButton",
            "tap lblAddParcips", "tap lblAddParcips", "tap btnEventAction", "Continue",
            "tap lblAddParcips", "tap " + CheckOf(popup, "Liz Local"), "tap lblAddParcips", "tap btnEventAction", "Continue",
            "tap lblAddParcips", "tap " + CheckOf(popup, "Liz Local"), "tap " + CheckOf(popup, $"{b.First} {b.Last}"), "tap lblAddParcips",
            "type numRounds 1", "type numArrows 2", "tap btnEventAction", "Continue", "back", "show");
        // The event name is taken from the last listing, between "EventName=" and ", Owner=".
        return (output, Regex.Match(AppHost.LastShow(output), @"EventName=([^,]+), Owner=").Groups[1].Value);
    }

    static User Creator()
    {
        var a = NewUser("Ann");
        // Gives A a local participant, which is needed to trigger the missing-remote refusal.
        a.App.Run("tab Actions", "tap Participants", "type txtFirstName Liz", "type txtLastName Local", "tap btnProcess", "Continue");
        return a;
    }

    [Fact]
    public void Creating_a_shared_event_stores_it_and_invites_the_remote_user()
    {
        var a = Creator();
        var b = NewUser("Bob");
        var (output, name) = Create(a, b);

        Assert.Contains("Label lblTitle: Create a Shared Event", output);
        // The owner's checkbox is pre-checked, and the checkbox, name and "(owner)" labels share
        // one row number.
        Assert.Matches($@"CheckBox check(\d+): \[x\]\s+Label label\1: {a.First} {a.Last}\s+Label label\1: \(owner\)", output);
        Assert.Matches($@"Label label\d+: {b.First} {b.Last}\s+Label label\d+:  \(remote\)", output);
        Assert.Contains("ALERT Invalid Event: At least two participants are rquired for a shared event.", output);
        Assert.Contains("ALERT Invalid Event: At least one remote participant is required for a shared event.", output);
        Assert.Contains("ALERT Event Added: A shared event has been created and notices sent.", output);
        Assert.Contains($"EventName={name}, Owner={a.First} {a.Last} -> {b.First} {b.Last}, Invitee=, Status=New", AppHost.LastShow(output));

        string id = (string)AppHost.Server("SELECT shared_eid FROM shared_events WHERE shared_event_name = @n AND shared_user_id = @u", ("@n", name), ("@u", a.App.UserId));
        Assert.Equal(b.App.UserId, AppHost.Server("SELECT invitee_user_id FROM shared_invitees WHERE shared_event_id = @i", ("@i", id)));
        Assert.Equal(2L, AppHost.Server("SELECT count(*) FROM shared_events_participants WHERE shared_event_id = @i", ("@i", id)));

        // B must have exactly one mail so far, the invitation.
        var (subject, body) = Assert.Single(mail.To(b.Login));
        Assert.Equal("SelreTix Shared Event Invitation", subject);
        Assert.Contains($"Hi {b.First} {b.Last},", body);
        Assert.Contains($"{a.First} {a.Last} has invited you to play the shared event <strong>{name}</strong>", body);
        Assert.Contains("<td>7 M - Meters</td>", body);
        Assert.DoesNotContain("{{", body);

        // The event is gone from the server by the time B builds it.
        string gone = b.App.Run(new[] { "tab Actions", "tap ShareEvent", $"pick SharedEventsCollection {name}" },
            () => AppHost.Server("DELETE FROM shared_events WHERE shared_eid = @i", ("@i", id)), "tap btnBuildNewLocalEvent", "OK", "show");
        Assert.Contains("ALERT Shared Event: This shared event could not be loaded from the server.", gone);
        Assert.Contains("[SharedEventsPage]", AppHost.LastShow(gone));
    }

    [Fact]
    public void Both_users_score_their_rounds_and_everyone_gets_the_final_results()
    {
        var a = Creator();
        var b = NewUser("Bob");
        var (_, name) = Create(a, b);
        // Opens the shared list, builds the local event, applies the taps, finishes the round,
        // closes two dialogs and shows the shared list again.
        string play(User user, params string[] taps) => user.App.Run(new[] { "tab Actions", "tap ShareEvent", "show",
                $"pick SharedEventsCollection {name}", "tap btnBuildNewLocalEvent", "show" }
            .Concat(taps).Concat(new[] { "tap btnNext", "Close", "Close", "tap Done", "tap ShareEvent", "show" }).ToArray());

        // A scores 4 + 4 = 8.
        string first = play(a, "tap Ring 4", "tap Ring 4");
        Assert.Contains($"Label GameTitle: Shared {name} - 1 rounds", first);
        Assert.Contains($"Label Shooter: {a.First} {a.Last} (2)", first);
        // Until B plays, A's entry is starred and not selectable, the status is InGame, and no
        // results mail is sent.
        Assert.Contains($"IsSelectable=False, EventName=*{name}", AppHost.LastShow(first));
        Assert.Contains("Status=InGame", AppHost.LastShow(first));
        Assert.Empty(mail.To(a.Login));

        // B scores 3 + 1 = 4; with both players done, the status becomes Done and the results
        // mails go out.
        string second = play(b, "tap Ring 3", "tap Ring 1");
        Assert.Contains($"IsSelectable=True, EventName={name}", second);
        Assert.Contains("ALERT Sending Final Results: Emails have been sent to all participants who played.", second);
        Assert.Contains("Status=Done", AppHost.LastShow(second));

        foreach (var user in new[] { a, b })
        {
            var (subject, body) = Assert.Single(mail.To(user.Login), m => m.Subject.Contains("Final Results"));
            Assert.Equal($"Straight Shot Final Results — {name}", subject);
            Assert.Contains($"Hi {user.First} {user.Last},", body);
            Assert.Contains($"Winner: {a.First} {a.Last} (8)", body);
            // A's 8 beats B's 4, so A ranks 1 and B ranks 2.
            Assert.Matches($@"<td[^>]*>1</td>\s*<td[^>]*>{a.First} {a.Last}</td>\s*<td[^>]*>8</td>", body);
            Assert.Matches($@"<td[^>]*>2</td>\s*<td[^>]*>{b.First} {b.Last}</td>\s*<td[^>]*>4</td>", body);
            Assert.Contains("Participant Total", body);
            Assert.DoesNotContain("{{", body);
        }
    }
}
