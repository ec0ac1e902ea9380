/*
 * Each time the page appears, it shows the text of events.txt and rounds.txt from the app data
 * directory, or a not-found message for either missing file. It then reads the saved database
 * address, calls the remote connection test and copies the remote login flag into
 * DBStuff.userLoggedIn, with a status line that names the address.
 */
using Microsoft.Maui.Storage;
using StraightShot.Services;
using System.IO;

namespace StraightShot.Views;

public partial class FileDataPage : ContentPage
{
    public FileDataPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloading here rather than in the constructor means returning to the page shows the
        // current file contents and connection state.
        LoadFileContents();
    }

    private void LoadFileContents()
    {
        // Load events.txt
        string eventsFilePath = Path.Combine(FileSystem.AppDataDirectory, "events.txt");
        if (File.Exists(eventsFilePath))
        {
            string content = File.ReadAllText(eventsFilePath);
            EventsText.Text = content;
        }
        else
        {
            EventsText.Text = "events.txt not found.";
        }

        // Load rounds.txt
        string roundsFilePath = Path.Combine(FileSystem.AppDataDirectory, "rounds.txt");
        if (File.Exists(roundsFilePath))
        {
            string content = File.ReadAllText(roundsFilePath);
            RoundsText.Text = content;
        }
        else
        {
            RoundsText.Text = "Rounds.txt not found.";
        }

        // The second argument is used only when no address has been saved under this key.
        string IPAddress = Preferences.Default.Get("db_ip_address", "203.0.113.10");
        DBIPAddress.Text = IPAddress;
        //check for access
        DBStuff.testRemoteConnection();
        // The flag is read after the test call, and both branches replace the plain address shown
        // just above with a status sentence.
        if (!DBStuff.userRemoteLoggedIn)
        {
            DBStuff.userLoggedIn = false;
            DBIPAddress.Text = "App was unable to connect to remote database at ip address: " + IPAddress;
        }
        else
        {
            DBStuff.userLoggedIn = true;
            DBIPAddress.Text = "App connected to remote database at ip address: " + IPAddress;
        }
    }
}
