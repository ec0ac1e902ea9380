/*
 * Checks the start screen of a fresh device: registering swaps the form to login, a wrong password
 * and an unknown login each get their own message, a correct login connects, and a restart logs
 * straight in. A second test overwrites register.txt to show that login refuses a user whose
 * device record differs.
 */
namespace StraightShot.Tests;

/// <summary>The start: register on a new device, log in, start again logged in.</summary>
public class StartTests
{
    [Fact]
    public void Register_log_in_and_start_again_logged_in()
    {
        var app = new AppHost();
        string first = app.Run("show");
        Assert.Contains("Label lblMessage: Enter information in all fields, then tap Register", first);
        foreach (var field in new[] { "Entry txtFirstName", "Entry txtLastName", "Entry txtSLoginId", "Entry txtSPassword", "Button btnSignUp: Register" })
            Assert.Contains(field, first);

        string login = AppHost.Unique("sam") + "@example.com";
        // After splitting at "> show", element 1 follows registration, 2 the wrong password, 3 the
        // unknown login and 4 the correct login.
        string[] shows = app.Run(
            "type txtFirstName Sam", "type txtLastName Archer", $"type txtSLoginId {login}", "type txtSPassword pw1",
            "tap btnSignUp", "show",
            $"type txtLoginId {login}", "type txtPassword wrong", "tap Login", "show",
            "type txtLoginId nobody@example.com", "tap Login", "show",
            $"type txtLoginId {login}", "type txtPassword pw1", "tap Login", "show").Split("> show");
        Assert.Contains("Button btnLogin: Login", shows[1]);
        Assert.DoesNotContain("btnSignUp", shows[1]);
        Assert.Contains("lblMessage: Invalid password", shows[2]);
        Assert.Contains("lblMessage: The login Id could not be found.", shows[3]);
        Assert.Contains("lblMessage: You are logged in to the Database and ready to go!", shows[4]);
        Assert.Contains("Label lbldbIPAddress: 127.0.0.1 - selretix", shows[4]);

        // A new Run is a restart, and the stored login signs in without typing anything.
        string again = app.Run("show");
        Assert.Contains("Sam Archer, you are logged in to the local and remote Database and ready to go!", again);
        Assert.DoesNotContain("btnSignUp", again);
    }

    [Fact]
    public void Login_refuses_a_user_registered_to_another_device()
    {
        var app = new AppHost();
        string login = AppHost.Unique("dev") + "@example.com";
        app.Run("type txtFirstName Dee", "type txtLastName Vice", $"type txtSLoginId {login}", "type txtSPassword pw", "tap btnSignUp");
        // Replaces the device id stored at registration, so it no longer matches the user's.
        File.WriteAllText(Path.Combine(app.Data, "register.txt"), Guid.NewGuid().ToString());

        string output = app.Run($"type txtLoginId {login}", "type txtPassword pw", "tap Login", "show");
        Assert.Contains("The device and user data do not match.  Registration has changed.", output);
        // The refused login must leave no stored login behind.
        Assert.False(app.Has("userlogin.txt"));
    }
}
