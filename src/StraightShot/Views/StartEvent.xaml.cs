/*
 * Sets up a new scoring event. On each appearance it reloads the participants, local or shared
 * depending on StaticHelper.isSharedEvent, into a grid of checkboxes, fills the event-type picker
 * and builds a default event name from the entries. Checkbox changes keep selectedParcips in step
 * with allParcips through the row index stored in each checkbox's AutomationId. The action button
 * checks the selection and the numbers. For a shared event it writes the event, its participants
 * and invitees through DBStuff and emails the remote user; otherwise it creates a local event
 * through FileStuff, fills StaticHelper and opens EventDetails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using SelreTix.Data.Models;
using StraightShot.Models;
using StraightShot.Services;


namespace StraightShot.Views
{
    public partial class StartEvent : ContentPage
    {
        /// <summary>
        /// Stays null until the picker raises SelectedIndexChanged with an item, and UpdateGameName
        /// reads its EventTypeId.
        /// </summary>
        EventType selectedEventType;
        /// <summary>
        /// Each index here equals the grid row and the number in that row's checkbox AutomationId,
        /// so check_OnChanged can map a checkbox back to its participant.
        /// </summary>
        List<Participant> allParcips = new List<Participant>();
        /// <summary>
        /// Replaced with an empty list on every reload, so earlier ticks are dropped.
        /// </summary>
        List<Participant> selectedParcips = new List<Participant>();
        public StartEvent()
        {
            InitializeComponent();
        }


        protected override void OnAppearing()

        {
            base.OnAppearing();
            // The reset task is not awaited, so its work after the first await finishes after
            // OnAppearing has returned; coming back to the page clears the earlier selection.
            ResetStartEventData();
        }

        async private Task ResetStartEventData()
        {
         
           
            // A unit must be selected before the name is built, because UpdateGameName reads the
            // first letter of the selected unit.
            Units.SelectedIndex = 0;

            if (StaticHelper.isSharedEvent)
            {
                lblTitle.Text = "Create a Shared Event";
                btnEventAction.Text = "Save Shared Event";
            }
            else
            {
                lblTitle.Text = "Start an Event";
            }

            String Msg = "";

            // A false result means the participant query gave null; the picker, message and name
            // are then left as they were.
            if (!await getAndSetParticipants())
            {
                return;
            }


            var types = await DBStuff.getEventTypes();

            pickEventTypes.ItemsSource = types;
            // Removing the handler before adding it keeps it attached only once when the page
            // appears again.
            pickEventTypes.SelectedIndexChanged -= PickEventTypes_SelectedIndexChanged;
            pickEventTypes.SelectedIndexChanged += PickEventTypes_SelectedIndexChanged;
            // If this changes the index, the handler sets selectedEventType and rebuilds the name;
            // the call below rebuilds it either way.
            pickEventTypes.SelectedIndex = 0;
            pickEventTypes.TitleColor = Colors.Blue;
            Messages.Text = Msg;
            
            UpdateGameName();


        }


        private void PickEventTypes_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A cleared selection gives null here and is ignored, so the previous type stays in
            // selectedEventType.
            var type = pickEventTypes.SelectedItem as EventType;

            if (type != null)
            {
                Console.WriteLine($"Selected: {type.EventTypeId} - {type.EventTypeName}");
                selectedEventType = type;
                UpdateGameName();
                pickEventTypes.Title = type.EventTypeName;
            }
        }

        void entry_Unfocused(object sender, EventArgs e)
        {
            // Rebuilds the name once an entry loses focus, so the text reflects the latest
            // distance or rounds.
            UpdateGameName();
        }

        void TargetType_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            UpdateGameName();
        }

        /// <summary>
        /// Builds a name from distance, unit letter, event type id, rounds and time, e.g. 7, "M -
        /// Meters", type 3, 4 rounds gives "7M-3-4-2024-05-01 14:30", on a 24-hour clock. Any
        /// failure, such as no event type selected yet, is swallowed and leaves the name unchanged.
        /// </summary>
        void UpdateGameName()
        {
            try
            {
                string dist = GameDistance.Text;
                // Only the first character of the unit text is used, e.g. "M - Meters" becomes
                // "M".
                string distUnit = Units.SelectedItem.ToString().Substring(0, 1);
                string targtype = "-" + selectedEventType.EventTypeId;
                string numrnds = numRounds.Text;
                // The time is kept to the minute, so each rebuild can give a different name.
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                GameName.Text = $"{dist}{distUnit}{targtype}-{numrnds}-{now}";

                // Logs the separate parts first and then the joined name.
                FileStuff.insertLog(dist + " " + distUnit + " " + targtype + " " + numrnds + " " + now);
                FileStuff.insertLog(GameName.Text);
                

            }
            catch
            {

            }
        }
        /// <summary>
        /// Each check shows an alert and returns before anything is written, so an invalid form
        /// leaves no partial event.
        /// </summary>
        private async void Button_Clicked_Form(System.Object sender, System.EventArgs e)
        {
            string eventId = "";
            string participantId = "";

            if (selectedParcips.Count == 0)
            {
                await DisplayAlert("Invalid Event", "At least one participant is rquired for an event.  Please select one", "Continue");
                return;
            }

            if (StaticHelper.isSharedEvent && selectedParcips.Count < 2)
            {
                await DisplayAlert("Invalid Event", "At least two participants are rquired for a shared event.  At least should be the current user.  Please select more", "Continue");
                return;

            }

            // A shared event needs at least one participant whose PType is "r".
            if (StaticHelper.isSharedEvent && selectedParcips.Where(s => s.PType == "r").FirstOrDefault() == null)
            {
                await DisplayAlert("Invalid Event", "At least one remote participant is required for a shared event.  Please select one", "Continue");
                return;
            }


            // Distance and arrows must fit a short, from -32768 to 32767, and rounds an int; a
            // distance of "40000" fails here.
            if (!short.TryParse(GameDistance.Text, out _) || !short.TryParse(numArrows.Text, out _) || !int.TryParse(numRounds.Text, out _))
            {
                await DisplayAlert("Invalid Event", "Distance, arrows and rounds must be whole numbers.", "Continue");
                return;
            }

            if (StaticHelper.isSharedEvent)
            {
                // The entries were checked above, so these conversions succeed.
                int roundsToComplete = Convert.ToInt32(numRounds.Text);
                // Only the first remote participant is stored on the event and is sent the email
                // below.
                var remotepar = selectedParcips.Where(s => s.PType == "r").FirstOrDefault();

                // The unit is stored as its first letter, while the email gets the full unit text.
                var newSharedEid = await DBStuff.insertSharedEvent(GameName.Text, selectedEventType.EventTypeId, Convert.ToInt16(GameDistance.Text), Units.SelectedItem.ToString().Substring(0, 1), Convert.ToInt16(numArrows.Text), roundsToComplete, remotepar.UserId);

                foreach (var addParcip in selectedParcips)
                {
                    // Every selected participant gets a participant row, but only remote ones also
                    // get an invitee row from the logged-in user.
                    if (addParcip.PType == "r") //only need invites for remote people
                    {
                        await DBStuff.insertSharedInvitee(FileStuff.LoggedInUserId, addParcip.UserId, newSharedEid);
                    }

                    await DBStuff.insertSharedParticipant(newSharedEid, addParcip.Pid, addParcip.UserId, addParcip.Inactive);
                }
                //also make notice away to the new remote paritipatn

                await sendInvitationEmail(GameName.Text, GameDistance.Text, Units.SelectedItem.ToString(), numArrows.Text, roundsToComplete.ToString(), remotepar.UserId);


                // The shared path stays on this page; scoring starts from elsewhere.
                await DisplayAlert("Event Added", "A shared event has been created and notices sent.  Go to 'Start Shared Event' to start scoring.  Event is complete when all participants have completed their rounds", "Continue");


            }
            else
            {
                // The local event gets type "P", the full unit text and the distance as an int.
                eventId = FileStuff.insertLocalEvent(GameName.Text, "P", System.Convert.ToInt32(GameDistance.Text), Units.SelectedItem.ToString(), "");

                foreach (var parcip in selectedParcips)
                {
                    participantId = FileStuff.insertLocalparticipant(parcip.FirstName, parcip.LastName, "");

                    // Overwrites Pid on the same objects held in allParcips, so the new local ids
                    // travel with them into StaticHelper.
                    parcip.Pid = participantId;
                }


                // EventDetails reads these values, so all of them are set before the page is
                // pushed.
                StaticHelper.SelectedParticipants = selectedParcips;
                StaticHelper.gameName = GameName.Text;
                StaticHelper.maxRounds = Convert.ToInt32(numRounds.Text);
                StaticHelper.maxArrows = Convert.ToInt32(numArrows.Text);
                StaticHelper.eid = eventId;

                await Navigation.PushAsync(new EventDetails());

            }
        }


        protected async void Handle_Participants_Tapped(System.Object sender, System.EventArgs e)
        {

            // The first branch opens the popup and the other closes it; each branch flips both
            // visibility flags so they stay paired.
            if (popuplayout.IsVisible == false) //display it
            {
                // this popup is added to a stack that is below.  I dont understand why but this is needed or the popup will not fit the layout well.
                stkSHowParticipants.IsVisible = !stkSHowParticipants.IsVisible;

                popuplayout.IsVisible = !popuplayout.IsVisible;

                // An anchor of 1,1 makes the scale animation grow from the bottom-right corner.
                popuplayout.AnchorX = 1;
                popuplayout.AnchorY = 1;

                var animationScale = new Microsoft.Maui.Controls.Animation(f => popuplayout.Scale = f, 0.5, 1, Easing.SinInOut);
                var animationOpacity = new Microsoft.Maui.Controls.Animation(f => popuplayout.Opacity = f, 0.2, 1, Easing.SinInOut);
                // Both animations run 350 ms at the default 16 ms frame rate; scale goes 0.5 to 1
                // and opacity 0.2 to 1 from the bottom-right anchor.
                animationScale.Commit(popuplayout, "popupScaleAnimation", 16, 350, null, null, null);
                animationOpacity.Commit(popuplayout, "popupFadeAnimation", 16, 350, null, null, null);
            }
            else //FadeTo before hiding
            {
                var fadeMenuOut = popuplayout.FadeTo(0, 200, Easing.SinInOut);
                // Waits for the fade to end before hiding; the opacity stays 0 until the next open
                // animation starts it again at 0.2.
                await Task.WhenAny(fadeMenuOut);

                // The count is refreshed on close, e.g. two ticked participants give "(2) Added,
                // Tap for More".
                lblAddParcips.Text = string.Format("({0}) Added, Tap for More", selectedParcips.Count);


                // this popup is added to a stack that is below.  I dont understand why but this is needed or the popup will not fit the layout well.  reverse these lines to make it work again
                stkSHowParticipants.IsVisible = !stkSHowParticipants.IsVisible;

                popuplayout.IsVisible = !popuplayout.IsVisible;

            }
        }
        /// <summary>
        /// Fetches the participants and rebuilds the grid, one 40-unit row per participant:
        /// checkbox, name, then type label.
        /// </summary>
        private async Task<bool> getAndSetParticipants()
        {
            if (StaticHelper.isSharedEvent == false)
                allParcips = await DBStuff.getAllparticipants(0);
            else
                allParcips = await DBStuff.getAllShareParticipants();

            if (allParcips == null)
            {
                return false;
            }

            selectedParcips = new List<Participant>();
            // Children and row definitions are both cleared so row numbers start again at 0 and
            // match the list index.
            grdParticipants.Children.Clear();
            grdParticipants.RowDefinitions.Clear();

            int cnt = 0;

            foreach (var parcip in allParcips)
            {
                var chkCheck = new CheckBox { AutomationId = "check" + cnt.ToString() };
                // The handler is attached before IsChecked is set, so pre-checking a row also adds
                // that participant to selectedParcips.
                chkCheck.CheckedChanged += check_OnChanged;

                // Participants of type "o" start checked, so they are selected by default.
                if (parcip.PType == "o")
                    chkCheck.IsChecked = true;

                var lblPart = new Label { AutomationId = "label" + cnt.ToString(), Text = parcip.fullname };
                // "r" is shown as remote, "l" as local, and any other type as owner.
                var lblType = new Label { AutomationId = "label" + cnt.ToString(), Text = parcip.PType == "r" ? " (remote)" : parcip.PType == "l" ? "(local)" : "(owner)" };

                grdParticipants.RowDefinitions.Add(new RowDefinition() { Height = 40 });
                Grid.SetRow(chkCheck, cnt);
                Grid.SetColumn(chkCheck, 0);
                grdParticipants.Children.Add(chkCheck);

                Grid.SetRow(lblPart, cnt);
                Grid.SetColumn(lblPart, 1);
                grdParticipants.Children.Add(lblPart);

                Grid.SetRow(lblType, cnt);
                Grid.SetColumn(lblType, 2);
                grdParticipants.Children.Add(lblType);

                cnt++;
            }

            return true;
        }

        protected void check_OnChanged(object sender, EventArgs e)
        {
            CheckBox check = (CheckBox)sender;
            // Strips the "check" prefix to get the row, e.g. "check3" gives allParcips[3].
            int row = Convert.ToInt32(check.AutomationId.Replace("check", ""));

            if (check.IsChecked == true)
            {
                selectedParcips.Add(allParcips[row]);


            }
            else
            {
                var tmpParcip = allParcips[row];

                try
                {
                    // Removes the first selected entry with the same Pid; if none matches, First
                    // throws and the empty catch keeps the list unchanged.
                    selectedParcips.Remove(
                        selectedParcips.Where(s => s.Pid == tmpParcip.Pid)
                        .First());
                }
                catch
                {

                }
            }

        }

        /// <summary>
        /// Loads the logged-in creator and the invitee, fills the packaged HTML template and sends
        /// it to the invitee's LoginId.
        /// </summary>
        private async Task sendInvitationEmail(string eventName, string eventDistance, string distanceUnits, string numArrowsPerRound, string roundsToComplete, string inviteeUserId)
        {
            AppUser userCreator = await DBStuff.selectAppUserId(FileStuff.LoggedInUserId, false);

            AppUser invitee = await DBStuff.selectAppUserId(inviteeUserId, true);

            string lclInvitee = invitee.FirstName + " " + invitee.LastName;
            string lclCreator = userCreator.FirstName + " " + userCreator.LastName;
            string toEmail = invitee.LoginId;

            // The using declarations close the reader and stream when the method ends.
            using var stream = await FileSystem.OpenAppPackageFileAsync("shared_event_invite.html");
            using var reader = new StreamReader(stream);
            string templateBody = await reader.ReadToEndAsync();

            // Replace changes every occurrence of each placeholder, so a token used twice in the
            // template is filled in both places.
            string body = templateBody
                .Replace("{{EventName}}", eventName)
                .Replace("{{RangeDistance}}", eventDistance)
                .Replace("{{RangeUnit}}", distanceUnits)
                .Replace("{{RoundsToComplete}}", roundsToComplete)
                .Replace("{{NumberOfArrows}}", numArrowsPerRound)
                .Replace("{{InviteeName}}", lclInvitee)
                .Replace("{{OwnerName}}", lclCreator);

            await SMTPSender.sendEmail(toEmail, "SelreTix Shared Event Invitation", body);
        }



    }
}
