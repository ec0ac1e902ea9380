using SelreTix.Data.Models;
using StraightShot.Services;
using StraightShot.ViewModels;

namespace StraightShot.Views;

public partial class ParticipantsPage
{
    //object to hold all paarticipants
    private List<Participant> allParcips = new List<Participant>();
    //object to hold picked participant
    private Participant pickedParcip = new Participant();

    //constructor for page participant
    public ParticipantsPage()
	{
		InitializeComponent();
        // Constructors cannot await, so the grid fills in later, once the participant query
        // completes.
        DBStuff.testRemoteConnection();
        getAndSetParticipants();
    }
    /// <summary>
    /// Handler when Process button is clicked
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected async void btnProcess_OnClicked(object sender, EventArgs e)
    {
        // The button caption carries the page mode. The handlers below set it to "Del", "Chg" or
        // "Add", and it is lowercased here before matching. Any other caption does nothing.
        if (btnProcess.Text.ToLower() == "del")
        {
            await deleteParticipant();
        }
        else if (btnProcess.Text.ToLower() == "chg")
        {
            await changeParticipant();
        }
        else if(btnProcess.Text.ToLower() == "add")
        {
            await insertANewParticipant();
        }
    }
    /// <summary>
    /// handler for inserting a new participant
    /// </summary>
    /// <returns></returns>
    private async Task insertANewParticipant()
    {
        //inset a participant into database
        await DBStuff.insertParticipant(txtFirstName.Text, txtLastName.Text, 0);
        //get all participants and reload the duisplay
        await getAndSetParticipants();
        await DisplayAlert("New participant", $"The participant {txtFirstName.Text} {txtLastName.Text} has been added to the cloud", "Continue");
        reSetpage();
    }
    /// <summary>
    /// handler for deleting a participant
    /// </summary>
    /// <returns></returns>
    private async Task deleteParticipant()
    {
        //deactivate a participant into database
        int updateCount = await DBStuff.deleteParticipant(pickedParcip.Pid);
        //get all participants and reload the duisplay
        await getAndSetParticipants();
        reSetpage();
        //message output and reset
        if (updateCount > 0)
        {
            
            // pickedParcip is still the object picked before the reload, so the message shows the
            // name as it was before the action.
            await DisplayAlert("Participant Action", $"The participant {pickedParcip.fullname} has been flagged Inactive", "Continue");

        }
        else
        {
            await DisplayAlert("Participant Action", $"The participant {pickedParcip.fullname} was not flagged Inactive", "Continue");
        }
    }
    /// <summary>
    /// handler for changing a participant's name
    /// </summary>
    /// <returns></returns>
    private async Task changeParticipant()
    {
        //change a participant name in database
        int updateCount = await DBStuff.changeParticipant(pickedParcip.Pid, txtFirstName.Text, txtLastName.Text);
        //get all participants and reset the page
        await getAndSetParticipants();
        reSetpage();
        //message output and reset
        if (updateCount > 0)
        {
            // The name shown is the one held before the change, because pickedParcip was not
            // replaced by the reloaded list.
            await DisplayAlert("Participant Action", $"The participant {pickedParcip.fullname} has been changed", "Continue");
        }
        else
        {
            await DisplayAlert("Participant Action", $"The participant {pickedParcip.fullname} was not changed", "Continue");
        }
    }
    protected void Handle_Reset_Tapped(object sender, EventArgs e)
    {
        reSetpage();
    }
    protected void Cloud_Download_Tapped(object sender, EventArgs e)
    {
        //take the active participwants and write to a file
        
        //get all the active participants
        var activePartips = allParcips.Where(x => x.Inactive != 1).ToList();
        //call the method to write active participants to the file
        if (FileStuff.downloadActiveparticipants(activePartips))
        {
            //provide a success save message
            DisplayAlert("File Process", $"All {activePartips.Count} active participants have been downloaded to the mobile device", "Continue");
        }
        else
        {
            // This alert is shown whenever the file helper returns false.
            DisplayAlert("File Process", "The active participants could not be saved locally", "Continue");
        }
    }
    /// <summary>
    /// handles the chk di=ze boc for deleting
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ChkDelete_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        CheckBox chkSender = (CheckBox)sender;
        // Unchecking a box leaves delete mode.
        if (!e.Value)
        {
            reSetpage();
            return;
        }
        // The AutomationId is the prefix plus the 1-based row number from getAndSetParticipants,
        // and only the digits are kept. For example, "chkDelete12" gives 12, which maps to
        // allParcips[11]. This depends on the prefix having no digits and on allParcips still
        // being in the order the grid was built.
        int partRow = Convert.ToInt32(new string(chkSender.AutomationId.Where(char.IsDigit).ToArray()));
        // Picking a row here switches the page into delete mode. The salmon entries and the "Del"
        // caption send the next button press to deleteParticipant.
        pickedParcip = allParcips[partRow-1];
        txtFirstName.Text = pickedParcip.FirstName;
        txtLastName.Text = pickedParcip.LastName;
        txtFirstName.BackgroundColor = Colors.Salmon;
        txtLastName.BackgroundColor = Colors.Salmon;
        btnProcess.Text = "Del";
    }
    /// <summary>
    /// handler when user clicks on participant label
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void grdLabel_OnClicked(object sender, EventArgs e)
    {
        Label lblSender = (Label)sender;
        // Same digit-extraction rule as the checkbox. "lbllname3" gives row 3, which maps to
        // allParcips[2].
        int partRow = Convert.ToInt32(new string(lblSender.AutomationId.Where(char.IsDigit).ToArray()));
        pickedParcip = allParcips[partRow - 1];
        txtFirstName.Text = pickedParcip.FirstName;
        txtLastName.Text = pickedParcip.LastName;
        txtFirstName.BackgroundColor = Colors.PaleGoldenrod;
        txtLastName.BackgroundColor = Colors.PaleGoldenrod;
        // Picking a label switches the page into change mode, so the next button press renames
        // pickedParcip using the entry texts.
        btnProcess.Text = "Chg";
    }

    /// <summary>
    /// method to puleall participants and load them into the grid
    /// </summary>
    private async Task getAndSetParticipants()
    {
        // Rows are numbered from 1 so the AutomationId suffixes are 1-based. Grid rows take
        // partRow - 1 because grid rows are zero-based.
        int partRow = 1;
        // The argument 0 is passed as is to the remote query. The list holds both active and
        // inactive participants, and inactive ones are shown disabled.
        allParcips = await DBStuff.getAllparticipants(0);
        grdListInformation.Children.Clear();
        grdListInformation.RowDefinitions.Clear();
        //add an event handler topocess label pressed
        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
        // Assign the event handler to the gesture recognizer
        tapGestureRecognizer.Tapped += (s, e) => { grdLabel_OnClicked(s, e); };
        //load the list cod continuously into the table
        foreach (Participant part in allParcips)
        {
            // All three labels in a row share one tap recognizer. The tapped label is told apart
            // by its AutomationId, not by the recognizer.
            Label lblFname = new Label
            {
                Text = part.FirstName,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            {
                lblFname.Margin = new Thickness(10, 0, 0, 0);
                lblFname.TextColor = Colors.Black;
                lblFname.BackgroundColor = Colors.LightSteelBlue;
                lblFname.HorizontalTextAlignment = TextAlignment.Start;
                lblFname.VerticalTextAlignment = TextAlignment.Center;
                lblFname.AutomationId = "lblFname" + partRow.ToString();
            }
            //add the gesture recognizer to the LabelsName
            lblFname.GestureRecognizers.Add(tapGestureRecognizer);

            Label lblLname = new Label
            {
                Text = part.LastName,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            {
                lblLname.Margin = new Thickness(0, 0, 0, 0);
                lblLname.TextColor = Colors.Black;
                lblLname.BackgroundColor = Colors.LightSteelBlue;
                lblLname.HorizontalTextAlignment = TextAlignment.Start;
                lblLname.VerticalTextAlignment = TextAlignment.Center;
                lblLname.AutomationId = "lbllname" + partRow.ToString();
            }
            //add the gesture recognizer to the LabelsName
            lblLname.GestureRecognizers.Add(tapGestureRecognizer);
            Label lblHighScore = new Label
            {
                Text = part.HighScore.ToString(),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            {
                lblHighScore.Margin = new Thickness(0, 0, 0, 0);
                lblHighScore.TextColor = Colors.Black;
                lblHighScore.BackgroundColor = Colors.LightSteelBlue;
                lblHighScore.HorizontalTextAlignment = TextAlignment.Start;
                lblHighScore.VerticalTextAlignment = TextAlignment.Center;
                lblHighScore.AutomationId = "lblHighScore" + partRow.ToString();
            }
            //add the gesture recognizer to the LabelsName
            lblHighScore.GestureRecognizers.Add(tapGestureRecognizer);
            // The checkbox's AutomationId uses the same row number as the labels, so either
            // control resolves to the same participant.
            CheckBox chkDelp = new CheckBox
            {
                BackgroundColor = Colors.LightSteelBlue,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                AutomationId="chkDelete"+partRow.ToString()
            };
            chkDelp.CheckedChanged += ChkDelete_CheckedChanged;
            //set the background color if the participant is inactive
            if (part.Inactive == 1)
            {
                // Inactive rows are disabled as well as coloured, so they cannot be picked for
                // change or delete.
                lblFname.BackgroundColor = Colors.Salmon;
                lblFname.IsEnabled = false;
                lblLname.BackgroundColor = Colors.Salmon;
                lblLname.IsEnabled = false;
                lblHighScore.BackgroundColor = Colors.Salmon;
                lblHighScore.IsEnabled = false;
                chkDelp.BackgroundColor = Colors.Salmon;
                chkDelp.IsEnabled = false;
            }
            //add grid layout for row i
            grdListInformation.RowDefinitions.Add
                            (
                               new RowDefinition
                               {
                                   Height = 40
                               }
                           );
            //add a label to this grid
            Grid.SetRow(lblFname, partRow - 1);
            Grid.SetColumn(lblFname, 0);
            grdListInformation.Children.Add(lblFname);

            Grid.SetRow(lblLname, partRow - 1);
            Grid.SetColumn(lblLname, 1);
            grdListInformation.Children.Add(lblLname);

            Grid.SetRow(lblHighScore, partRow - 1);
            Grid.SetColumn(lblHighScore, 2);
            grdListInformation.Children.Add(lblHighScore);

            Grid.SetRow(chkDelp, partRow - 1);
            Grid.SetColumn(chkDelp, 3);
            grdListInformation.Children.Add(chkDelp);

            partRow += 1;
        }
    }
    /// <summary>
    /// loop through children CheckBoxes and set xhefck to false
    /// </summary>
    private void reSetpage()
    {

        // Unchecking a box raises ChkDelete_CheckedChanged, which resets the page as well, so the
        // page always ends in "Add" mode.
        foreach (var item in grdListInformation.Children)
        {
            //get a pointer to the check box
            if (item.GetType().Name== "CheckBox")
            {
                CheckBox chk = (CheckBox)item;
                chk.IsChecked = false;
            }
        }
        //reset the first nd lopast name boc and dlr button
        txtFirstName.Text = "";
        txtLastName.Text = "";
        // Bisque marks the neutral "Add" state, as opposed to salmon for delete and pale goldenrod
        // for change.
        txtFirstName.BackgroundColor = Colors.Bisque;
        txtLastName.BackgroundColor = Colors.Bisque;
        btnProcess.Text = "Add";
    }
}
