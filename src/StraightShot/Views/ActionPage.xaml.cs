/*
 * ActionPage is a menu page whose image buttons, told apart by AutomationId, open other pages or
 * run maintenance jobs. Cloud sync reads events, participants and round details from local game
 * files. It matches each event by name and each participant by full name, inserting any that are
 * missing, then inserts each round not already stored, and deletes the files only after the whole
 * sync finishes. Reset asks for the password, deletes the local database file, rebuilds it, and
 * re-imports the user, participants, events and details from the cloud under the user's cloud id.
 * The count fields carry results from syncLocalData to the completion message in startCloudSync.
 */
using SelreTix.Data.Repositories;
using SelreTix.Data.Models;
using StraightShot.Models;
using StraightShot.Services;

namespace StraightShot.Views;

public partial class ActionPage : ContentPage
{
    /// <summary>
    /// Written only at the end of a sync that finished, and shown in the completion message; they
    /// start at zero.
    /// </summary>
    private int eventCnt = 0;
    private int parcipCnt = 0;
    private int detailsCnt = 0;
   
    /// <summary>
    /// Filled only by the NewEvent button, to check whether any participant exists.
    /// </summary>
    private List<Participant> allParcips = new List<Participant>();

    public ActionPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The button's AutomationId picks the action; an id not listed in the switch does nothing.
    /// </summary>
    private async void OnIconClicked(object sender, EventArgs e)
    {
        if (sender is ImageButton Control)
        {
            switch (Control.AutomationId)
            {
                case "NewEvent":
                    allParcips = await StraightShot.Services.DBStuff.getAllparticipants();
                    // Only a null result sends the user to create a participant; any list, even an
                    // empty one, goes on to StartEvent.
                    if (allParcips == null)
                    {
                        await DisplayAlert("No participants", "You must create a participant before starting an event.", "OK");
                        await Navigation.PushAsync(new ParticipantsPage());
                    }
                    else
                    {
                        // The static flag is set before the page is pushed, so it is already in
                        // place when the next page is built; ShareEvent sets it to true instead.
                        StaticHelper.isSharedEvent = false;
                        await Navigation.PushAsync(new StartEvent());
                    }

                    break;

                case "Participants":
                    await Navigation.PushAsync(new ParticipantsPage());
                    break;

                case "ViewScores":
                    await Navigation.PushAsync(new StatsPage());
                    break;

                case "SyncData":
                    await startCloudSync();
                    break;

                case "FileData":
                    await Navigation.PushAsync(new FileDataPage());

                    break;

                case "ClearData":
                    ClearData();
                    break;

                case "ResetDB":
                    await startDBReset();
                    break;

                case "ShareEvent":
                    StaticHelper.isSharedEvent = true;
                    await Navigation.PushAsync(new SharedEventsPage());
                    break;
            }
        }
    }

    private async Task startDBReset()
    {
        try
        {
            // Reset needs both the local and the remote login flags, because the data is reloaded
            // from the cloud; unlike sync, no connection test runs first.
            if (DBStuff.userLoggedIn && DBStuff.userRemoteLoggedIn)
            {
                string result = await DisplayPromptAsync("Reset local data", "Warning: this will ERASE local data on this device and reload it from the cloud.\n\nTo continue, enter your password and tap \"Yes\". Tap \"No\" to cancel.", "Yes", "No", "Password");

                // A null result means the user tapped No; a wrong password also returns, with no
                // message.
                if (result == null)
                    return;
                if (result != FileStuff.getUserPassword())
                    return;
                // resetLocalDB shows its own alert when it fails, so this only stops, and the game
                // files are kept.
                if (!(await resetLocalDB()))
                    return;

                // Game files are removed only after the database has been rebuilt and every import
                // succeeded.
                FileStuff.removeLocalFiles();

            }
            else
            {
                await DisplayAlert("Syncing Data", "The app is not connected to both the local and remote database at this time, please try again later", "Continue");
                return;
            }

            await DisplayAlert("Process Complete", $"All local data has been imported from the Cloud and local files reset", "Continue");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Process Error", ex.Message, "Continue");
            return;
        }
    }

    /// <summary>
    /// Returns true only when the cloud user was found and every import returned "okay"; it gives
    /// no message on success, leaving that to startDBReset.
    /// </summary>
    private async Task<bool> resetLocalDB()
    {
        string localDeviceGuid = FileStuff.getDeviceGuid();
        string localUserLoginID = FileStuff.getUserLoginId();
        string localPassword = FileStuff.getUserPassword();
        string OldUserID = "";

        string badResults = "";

        AppUserRepository apuser = new AppUserRepository();
        // The user is read from the cloud before anything is deleted, so a failed read leaves the
        // local database untouched.
        AppUser lclUser = await apuser.getRemoteAppUserByLogin(localUserLoginID);
        if (lclUser != null)
        {
            OldUserID = lclUser.UserId;
        }
        else
        {
            // Nothing is erased when the user cannot be read from the cloud.
            await DisplayAlert("Database reset", "The user could not be read from the cloud, so local data was not reset.", "Continue");
            return false;
        }
        string lclDBArchivepath = FileSystem.Current.AppDataDirectory;
        string filename = System.IO.Path.Combine(lclDBArchivepath, "selretix.db");

        //delete the local database
        if (File.Exists(filename))
            File.Delete(filename);

        // Deleting the file and then calling this gives an empty database for the imports below.
        await DBStuff.checkToBuildLocalDB();
        // Raised for the duration of the imports and lowered just before returning true.
        DBStuff.performingLocalReset = true;

        // Each import reports success with the exact string "okay". A failure does not stop the
        // later imports; its message is appended to badResults. For example, if only events fail,
        // badResults holds just the "Events did not import on error: ..." text.
        string results = await apuser.importUser(localUserLoginID);
        if (results != "okay")
        {
            badResults = badResults + "AppUser did not import on error: " + results;
        }

         ParticipantRepository parc = new ParticipantRepository();
        // Participants, events and details are all imported under the cloud user id read above,
        // not under any id from the local files.
        results = await parc.importAllParticipants(OldUserID);
        if (results != "okay")
        {
            badResults = badResults + "Participants did not import on error: " + results;
        }

        EventRepository evnt = new EventRepository();
        results = await evnt.importAllEvents(OldUserID);
        if (results != "okay")
        {
            badResults = badResults + "Events did not import on error: " + results;
        }

        EventDetailRepository evntdet = new EventDetailRepository();
        results = await evntdet.importAllEventDetails(OldUserID);
        if (results != "okay")
        {
            badResults = badResults + "EventDetails did not import on error: " + results;
        }

        if (badResults != "")
        {
            await DisplayAlert("Database reset", $"the reset of the local database was not successful.  Results:\n\r\n\r{badResults}", "Continue");
            return false;
        }

        // The login file and the in-memory user id are rewritten with the cloud user's id, login
        // and password.
        FileStuff.createuserLoginFile(OldUserID, lclUser.LoginId, lclUser.Password);
        FileStuff.LoggedInUserId = OldUserID;

        // The access record is updated with the device guid and with the login and password read
        // from the local files before the reset, each encrypted.
        await apuser.UpdateAccessAsync(localDeviceGuid, FileStuff.encryptString(localUserLoginID), FileStuff.encryptString(localPassword));


        DBStuff.performingLocalReset = false;
        return true;
    }

    private async Task startCloudSync()
    {
        try
        {
            // Both connection tests run before the login flags are read below.
            await DBStuff.testRemoteConnection();
            await DBStuff.testLocalConnection();

            if (DBStuff.userLoggedIn)
            {
                string result = "";
                // Only a local login is required; without a remote login the user is warned, and
                // the sync still runs if they accept.
                if (!DBStuff.userRemoteLoggedIn)
                    result = "Warning, app is not connected to the cloud, local data sync only.  \n\r";
                result = result + "Do you wish to sync current event data?";
                if (await DisplayAlert("Syncing Data", result, "Yes", "No"))
                {
                    // syncLocalData rethrows any error, so a failed sync jumps to the catch and
                    // skips both the file removal and the completion message.
                    await syncLocalData();
                    // Local game files are deleted after syncLocalData returns. A sync that stopped
                    // partway throws to the catch below, so the files stay for the next sync.
                    StraightShot.Services.FileStuff.removeLocalFiles();
                }
                else
                {
                    return;
                }
            }
            else
            {
                await DisplayAlert("Syncing Data", "The app is not connected to the local database at this time, please try again later", "Continue");
                return;
            }

            // Reached only after a sync that ran to the end, so the counts are its own.
            await DisplayAlert("Process Complete", $"All local data has been sync'd with the Cloud and local files reset\r\nEvents: {eventCnt}\r\nParticipants: {parcipCnt}\r\nDetails: {detailsCnt}", "Continue");
            return;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Process Error", ex.Message, "Continue");
            return;
        }
    }

    private async Task syncLocalData()
    {
        try
        {
            ActivityIndicator actInd = new ActivityIndicator() { IsRunning = true, Color = Colors.Orange };

            //get file events, participants, details
            Dictionary<string, Events> fEvents = FileStuff.getFileEvents();
            // Events and participants are keyed by their local file ids; the details refer to
            // those keys through eid and pid.
            Dictionary<string, Participants> fParticipants = FileStuff.getFileParticipants();
            List<EventData> fDetails = FileStuff.getFileEventDetails();

            Dictionary<string, string> EventXref = new Dictionary<string, string>();
            Dictionary<string, string> ParticipantsXref = new Dictionary<string, string>();

            //Check if Events exists on Remote
            foreach (KeyValuePair<string, Events> lclEvent in fEvents)
            {
                // A null id means no event with this name exists, so one is inserted. For example,
                // file key "e1" for an event not found gets the inserted event's id, and EventXref
                // maps "e1" to it.
                string eid = await StraightShot.Services.DBStuff.selectEvent(lclEvent.Value.event_name);
                if (eid == null)
                {
                    eid = await StraightShot.Services.DBStuff.insertEvent(lclEvent.Value.event_name, lclEvent.Value.event_type, lclEvent.Value.event_distance, lclEvent.Value.event_distance_unit);
                }
                EventXref.Add(lclEvent.Key, eid);
            }

            //Check if participants exists on remote
            foreach (KeyValuePair<string, Participants> lclParcips in fParticipants)
            {
                // Participants are matched on first and last name together; two file entries with
                // the same names map to the same id.
                string pid = await StraightShot.Services.DBStuff.selectParticipantByFullName(lclParcips.Value.participant_fname, lclParcips.Value.participant_lname);
                if (pid == null)
                {
                    pid = await StraightShot.Services.DBStuff.insertParticipant(lclParcips.Value.participant_fname, lclParcips.Value.participant_lname);
                }

                ParticipantsXref.Add(lclParcips.Key, pid);
            }

            //move all details from files over to remote, using the remote event and participant ids.
            foreach (EventData lclDetails in fDetails)
            {
                // Every detail's eid and pid must match a key in the file events and participants.
                // Otherwise Single throws, the catch below logs it and passes it on, and the
                // remaining details are skipped without updating the counts.
                string eid = EventXref.Single(s => s.Key == lclDetails.eid).Value;
                string pid = ParticipantsXref.Single(s => s.Key == lclDetails.pid).Value;

                // A round is inserted only when none exists for the same event, participant and
                // shoot_round, so running the sync again adds no duplicates.
                var result = await DBStuff.selectEventDetails(eid, pid, lclDetails.shoot_round);
                if (result == null)
                {
                    await DBStuff.insertRound(eid, pid, lclDetails.shoot_round, lclDetails.ring1, lclDetails.ring2, lclDetails.ring3, lclDetails.ring4, lclDetails.ring5, lclDetails.round_summary);
                }
            }

            // These count the entries read from the files, not the rows inserted; details skipped
            // as already present are still counted.
            eventCnt = fEvents.Count;
            parcipCnt = fParticipants.Count;
            detailsCnt = fDetails.Count;

            actInd.IsRunning = false;
        }
        catch (Exception exc)
        {
            // The error is written to the console and rethrown, so startCloudSync can show its
            // message.
            Console.WriteLine(exc.ToString());
            throw;
        }

    }

    /// <summary>
    /// Deletes the game files with no confirmation prompt, then reports that they are gone.
    /// </summary>
    private async void ClearData()
    {
        FileStuff.removeLocalFiles();
        await DisplayAlert("Process Complete", $"Game files have been deleted", "Continue");
    }
}
