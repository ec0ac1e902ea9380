/*
 * Decides which of three panels to show (registration grid, login grid or main panel) and handles
 * registering, logging in, revealing passwords and changing the database IP address. Each time the
 * page appears, checkLoginStatus clears the DBStuff connection flags, runs the remote and local
 * connection tests, and then branches on whether a register file and a user file exist.
 * processSignUp creates a new device guid, then either inserts the user or transfers an existing
 * user to this device, and finally switches to the login grid. processLogin checks the login id,
 * the password and the device guid in turn. The fields action and checkGuid carry state between
 * these steps.
 */
using System;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using SelreTix.Data.Models;
using StraightShot.Services;
using StraightShot.ViewModels;

namespace StraightShot.Views;

public partial class AboutPage : ContentPage
{
    /// <summary>
    /// "s" while the registration grid is shown and "l" once the login grid is; Handle_Image_Tapped
    /// uses it to pick which password entry to reveal.
    /// </summary>
    string action = "s";
    /// <summary>
    /// Device guid read from the register file, which processLogin compares with the user's stored
    /// DeviceGuid; it stays empty until checkLoginStatus, processSignUp or processLogin loads it.
    /// </summary>
    string checkGuid = "";
    public AboutPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every appearance, so the panel choice is recomputed whenever the user comes back to
    /// this page.
    /// </summary>
    protected override void OnAppearing()
    {
        // Check if the user is logged in
        checkLoginStatus();
    }
    void btnLogin_OnClicked(object sender, EventArgs e)
    {
        processLogin();
    }

    protected void btnSignUp_OnClicked(object sender, EventArgs e)
    {
        processSignUp();
    }

    protected void Handle_Image_Tapped(object sender, EventArgs e)
    {
        // Only the password entry in the grid that is currently visible gets toggled.
        if (action == "s")
        {
            // Toggle the IsPassword property

            txtSPassword.IsPassword = !txtSPassword.IsPassword;
        }
        else
        {
            // Toggle the IsPassword property
            txtPassword.IsPassword = !txtPassword.IsPassword;
        }
    }
    protected void OnLabelTapped(object sender, EventArgs e)
    {
        // Handle the label tap event here
        stkChangeIP.IsVisible = !stkChangeIP.IsVisible;
        string dbIPAddress = Preferences.Default.Get("db_ip_address", "203.0.113.10");
        string[] ipParts = dbIPAddress.Split('.');
        if (ipParts.Length == 4)
        {
            txtNewIP1.Text = ipParts[0];
            txtNewIP2.Text = ipParts[1];
            txtNewIP3.Text = ipParts[2];
            txtNewIP4.Text = ipParts[3];
        }
    }
    protected async void btnChangeIP_OnClicked(object sender, EventArgs e)
    {
        // The four boxes are joined with dots without any numeric check, so the only test of the
        // new address is whether the connection test that follows succeeds.
        string newIP = $"{txtNewIP1.Text}.{txtNewIP2.Text}.{txtNewIP3.Text}.{txtNewIP4.Text}";

        // The previous address is kept so it can be written back. The new one is saved first and
        // then tested; on failure the old one is restored and the test is run again.
        string ogIP = Preferences.Default.Get("db_ip_address", "203.0.113.10");
        Preferences.Default.Set("db_ip_address", newIP);
        await DBStuff.testRemoteConnection();
        if (!DBStuff.userRemoteLoggedIn)
        {
            lblMessage.Text = "Invalid IP address format. Please enter a valid IP address.";
            Preferences.Default.Set("db_ip_address", ogIP);
            await DBStuff.testRemoteConnection();
            return;
        }
        else
        {
            lblMessage.Text = "Database IP address changed to: " + newIP;
            lbldbIPAddress.Text = newIP + " - selretix";
            stkChangeIP.IsVisible = false;
        }
    }

    private async void checkLoginStatus()
    {

        // Check if the user is logged in
        using var stream = await FileSystem.OpenAppPackageFileAsync("shared_event_invite.html");
        using var reader = new StreamReader(stream);

        var contents = await reader.ReadToEndAsync();
        foreach (var file in Directory.GetFiles(FileSystem.AppDataDirectory))
        {
        }
        Preferences.Default.Set("my_setting", "some_value");
        // hide all panels
        stkLoginPanel.IsVisible = false;
        stkRegisterLoginGrid.IsVisible = false;
        stkRegisterLoginGrid.IsVisible = false;
        stkMainPanel.IsVisible = false;
        // Both flags are cleared before the tests, so the branches below depend only on this run's
        // results.
        DBStuff.userLoggedIn = false;
        DBStuff.userRemoteLoggedIn = false;
        await DBStuff.testRemoteConnection();
        await DBStuff.testLocalConnection();
        if (!DBStuff.userLoggedIn)
        {
            // The alert only informs the user; execution goes on to the file checks whatever
            // button is pressed.
            await DisplayAlert("Register User", "The local database is either no created or corrupt.  App can only collect local events", "Yes", "No")
                .ContinueWith((task) =>
                {
                    bool answer = task.Result;
                });
        }

        // check if sign in file exist, it doesn't get deleted
        if (!FileStuff.registerFileExists())
        {

            // if not the app hasn't been registered with a unique guid for this device
            // Display the login page or perform any other action
            lblMessage.IsVisible = true;
            // With no register file the device has no guid yet, so the registration grid is shown
            // and action is set to "s".
            lblMessage.Text = "Enter information in all fields, then tap Register";
            btnSignUp.BackgroundColor = Colors.Blue;
            btnLogin.BackgroundColor = Colors.CornflowerBlue;
            action = "s";
            stkMainPanel.IsVisible = false;
            stkLoginPanel.IsVisible = true;
            stkSigninLoginGrid.IsVisible = false;
            stkRegisterLoginGrid.IsVisible = true;


        }
        else
        {
            // register exists, meaning the device has been registerd, but check for a user
            if (!FileStuff.userFileExists())
            {
                // if there is no user file, display login screen, but do not show register
                checkGuid = FileStuff.getDeviceGuid();
                // The guid is loaded here so that a later processLogin can check it against the
                // user's DeviceGuid.
                lblMessage.IsVisible = true;
                lblMessage.Text = "Enter Login Id and password, then tap Go";
                btnLogin.BackgroundColor = Colors.Blue;
                btnLogin.IsVisible = true;
                action = "l";
                stkMainPanel.IsVisible = false;
                stkLoginPanel.IsVisible = true;
                stkSigninLoginGrid.IsVisible = true;
                stkRegisterLoginGrid.IsVisible = false;

            }
            else
            {
                // both the register and userLogin exists so display the main page.
                FileStuff.LoggedInUserId = FileStuff.getUserId();
                AppUser appUser = await DBStuff.selectAppUser(FileStuff.getUserLoginId());                
                // A stored login that neither database knows is dropped, so the user logs in again.
                if (appUser == null && DBStuff.userLoggedIn && DBStuff.userRemoteLoggedIn)
                {
                    FileStuff.deleteUserFile();
                    // After the user file is deleted, re-entering takes the no-user-file branch
                    // and shows the login grid. The return keeps this call from going on to show
                    // the main panel.
                    checkLoginStatus();
                    return;
                }

                

                // appUser is dereferenced only when both flags are true, and the check above has
                // already ruled out null in that case.
                if (DBStuff.userLoggedIn && DBStuff.userRemoteLoggedIn)
                {
                    lblMessage.Text = appUser.FirstName + " " + appUser.LastName + ", you are logged in to the local and remote Database and ready to go!";
                    lbldbIPAddress.Text = Preferences.Default.Get("db_ip_address", "203.0.113.10") + " - selretix";
                    lbldbIPAddress.IsVisible = true;

                }
                else if (DBStuff.userLoggedIn && !DBStuff.userRemoteLoggedIn)
                {
                    lblMessage.Text = "You are logged in, but NOT connected to the database.  This allows you to do a New Event with local participants, but you cannot add new particiapnts nor sync data till a connection is established.";
                    lbldbIPAddress.Text = "No Internet Connection";
                    lbldbIPAddress.IsVisible = true;
                }


                // The main panel is shown whichever connection branch matched, including when the
                // local flag is false and neither message was set.
                stkMainPanel.IsVisible = true;
                stkLoginPanel.IsVisible = false;
                stkSigninLoginGrid.IsVisible = false;
                stkRegisterLoginGrid.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// Both files are deleted first, so createRegisterFile always issues a fresh guid and no
    /// earlier login survives a new registration.
    /// </summary>
    private async void processSignUp()
    {
        // Logic for sign up 

        // Set the mobile device guid
        FileStuff.deleteDeviceGuidFile();
        FileStuff.deleteUserFile();

        string newguid = FileStuff.createRegisterFile();
        // An existing login id starts a transfer prompt instead of an insert.
        AppUser lclUser = await DBStuff.selectAppUser(txtSLoginId.Text);
        if (lclUser == null)
        {
            await DBStuff.insertAppUser(newguid, txtFirstName.Text, txtLastName.Text, txtSLoginId.Text, txtSPassword.Text);
        }
        else
        {
            lblMessage.Text = "Sorry, the password entered does not match that of the user.  Check password and try again";
            bool answer = await DisplayAlert("Register User", "A user with this login id already exists.  Do you want to transfer user to this device?", "Yes", "No");
            if (answer)
            {
                // A transfer needs the matching password. On a mismatch or a declined prompt, the
                // guid file just created is removed.
                if (lclUser.Password != txtSPassword.Text)
                {
                    // A refused transfer leaves the device unregistered, as it was.
                    FileStuff.deleteDeviceGuidFile();
                    return;
                }
                // Pointing the user's record at the new guid lets the device check in processLogin
                // pass on this device.
                await DBStuff.changeAppUserDevice(lclUser.UserId, newguid);

            }
            else
            {
                FileStuff.deleteDeviceGuidFile();
                return;
            }
        }

        // And create a participant for them.  User type of 2 is owner of this account that can manage other users and user types
        await DBStuff.insertParticipant(txtFirstName.Text, txtLastName.Text, 2);


        // Display the login page or perform any other action
        checkGuid = FileStuff.getDeviceGuid();
        lblMessage.Text = "After registration,Enter Login Id and password, then tap Go";
        stkLoginPanel.IsVisible = true;
        stkRegisterLoginGrid.IsVisible = false;
        stkSigninLoginGrid.IsVisible = true;
        stkMainPanel.IsVisible = false;
        lblMessage.IsVisible = true;
        btnLogin.BackgroundColor = Colors.Blue;
        action = "l";
        txtLoginId.Focus();
    }

    /// <summary>
    /// Checks run in order: login id found, password equal, then device guid equal. The first one
    /// that fails sets the message and stops.
    /// </summary>
    private async void processLogin()
    {
        // Logic for Login

        AppUser appUser = await DBStuff.selectAppUser(txtLoginId.Text);

        if (appUser == null)
        {
            lblMessage.Text = "The login Id could not be found.";
            return;
        }
        if (appUser.Password != txtPassword.Text)
        {
            lblMessage.Text = "Invalid password";
            return;
        }

        // checkGuid is reloaded only when no user file exists; otherwise it keeps the value set
        // earlier.
        if (!FileStuff.userFileExists())
        {
            checkGuid = FileStuff.getDeviceGuid();
        }
        // check the user device id and the device guid
        if (appUser.DeviceGuid != checkGuid)
        {
            lblMessage.Text = "The device and user data do not match.  Registration has changed.";
            return;
        }


        // Only with the box checked is the user file written, which sends the next
        // checkLoginStatus straight to the main panel. Without it, the next appearance resets the
        // flags and shows the login grid again.
        if (chkStayLoggedIn.IsChecked == true)
        {
            FileStuff.createuserLoginFile(appUser.UserId, appUser.LoginId, appUser.Password);
            FileStuff.LoggedInUserId = appUser.UserId;
            DBStuff.userLoggedIn = true;

        }

        // Same panel switch as the fully registered branch of checkLoginStatus.
        lblMessage.Text = "You are logged in to the Database and ready to go!";
        lbldbIPAddress.Text = Preferences.Default.Get("db_ip_address", "203.0.113.10") + " - selretix";
        lbldbIPAddress.IsVisible = true;
        stkMainPanel.IsVisible = true;

        stkLoginPanel.IsVisible = false;
        stkRegisterLoginGrid.IsVisible = false;
        stkSigninLoginGrid.IsVisible = false;
        lblMessage.IsVisible = true;
    }
}
