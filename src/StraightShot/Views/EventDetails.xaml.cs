using Microsoft.Maui.Controls;
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel;
using SelreTix.Data.Models;
using StraightShot.Models;
using StraightShot.Services;
using StraightShot.ViewModels;
#if ANDROID
using Android.Content;
using Android.Net;
using Application = Microsoft.Maui.Controls.Application;
#endif
namespace StraightShot.Views;

[QueryProperty(nameof(GameName), "gameName")]
[QueryProperty(nameof(MaxRounds), "maxRnds")]
[QueryProperty(nameof(MaxArrows), "maxArrows")]
[QueryProperty(nameof(Eid), "eid")]
public partial class EventDetails : ContentPage
{

    string gameName = "";
    string eid = "";
    Grid scoresByRnd;
    int gridRowNumber;
    int escr0;
    int escr1;
    int escr2;
    int escr3;
    int escr4;
    int numTries;
    int numArrows;
    int numMissed;
    int prevMissed;
    int shootRound = 1;
    public int maxRnds = 0;
    public int maxArrows = 0;
    public string shooterName;

    public List<Participant> selParticipants { get => StaticHelper.SelectedParticipants; set => StaticHelper.SelectedParticipants = value; }
    List<Participant> compParticipants = new List<Participant>();
    Dictionary<string, roundScore> compEventScores = new Dictionary<string, roundScore> { };
    public Grid comp1 = new Grid();
    public Grid comp2 = new Grid();
    public List<Grid> scoreGrids = new List<Grid>();
    int compIndx;





    public string GameName { get; set; }
    public int MaxRounds { get; set; }
    public int MaxArrows { get; set; }
    public int Eid { get; set; }

    public EventDetails()
    {
        InitializeComponent();
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior
        {
            IsEnabled = false,
            IsVisible = false,
            
        });
        selParticipants = StaticHelper.SelectedParticipants;
        compParticipants = selParticipants;
        maxRnds = StaticHelper.maxRounds;
        maxArrows = StaticHelper.maxArrows;
        numArrows = StaticHelper.maxArrows;
        Console.WriteLine($"EventDetails: maxRnds={maxRnds} maxArrows={maxArrows} eid={Eid} participants={compParticipants.Count}");
        shooterName = compParticipants[0].FirstName + " " + compParticipants[0].LastName;
        gameName = StaticHelper.gameName;
        string shareName = StaticHelper.isSharedEvent ? "Shared " : "";

        eid = StaticHelper.eid;

        buildcompGrids();

        // Get Shooter name
        Shooter.Text = string.Format("{0} ({1})", shooterName, numArrows);


        GameTitle.Text = $"{shareName}{gameName} - {maxRnds} rounds";

        scoresByRnd = ScoresByRnd;
        eRnd.Text = shootRound.ToString();

        btnBackToStart.IsVisible = false;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        lbleRnd.Focus();
    }


    void buildcompGrids()
    {
        int Indx = 0;
        foreach (Participant p in compParticipants)
        {
            comp1 = new Grid { AutomationId = Indx.ToString() };

            var columnDefinitions = new ColumnDefinitionCollection();
            for (int cols = 0; cols <= 6; cols++)
            {
                columnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }


            comp1.ColumnDefinitions = columnDefinitions;

            comp1.IsVisible = true;
            this.compScoreGrids.Children.Add(new Label { Text = p.FirstName + " " + p.LastName, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) });
            this.compScoreGrids.Children.Add(comp1);
            scoreGrids.Add(comp1);
            Indx++;
        }

    }


    private void Handle_Tapped(object sender, EventArgs e)
    {
        if (numArrows <= 0)
        {
            DisplayAlert("No Arrows Left", "All Arrows have been recorded", "Round Complete");
            return;
        }

        setCount(sender);

    }



    private async void btnBackToMain_Clicked(object sender, EventArgs e)
    {

        DBStuff.dbOffline = false;

        if (Navigation.NavigationStack.Count > 0)
        {

            await Navigation.PopToRootAsync(IsLoaded);
        }
        else
        {
          
            await Navigation.PushAsync(new StartEvent());

        }


    }


    private async void btnSaveAndNExt_Clicked(object sender, EventArgs e)
    {
        if (numArrows > 0)
        {
            await DisplayAlert("Arrows Left", "There are still " + numArrows.ToString() + " Left to shoot", "ReShoot");
            return;
        }
        else
        {
            if (eScr0.Text != "" && escr0 != prevMissed)
            {
                prevMissed = escr0;
                numTries++;
                eRnd.Text = shootRound.ToString() + "-T" + numTries.ToString();
                numArrows = numArrows + numMissed;
                numMissed = 0;
                Shooter.Text = String.Format("{0} ({1})", compParticipants[compIndx].FirstName + " " + compParticipants[compIndx].LastName, numArrows);
                return;
            }

            if (shootRound >= maxRnds && compIndx == (compParticipants.Count - 1))
            {
                setScoreRow(); // .... last row
                await DisplayAlert("Activity Over", "All Rounds are complete, review scores", "Close");
                if (shootRound >= maxRnds)
                {
                    for (int i = 0; i < selParticipants.Count; i++)
                    {
                        setScoreSummaryRow(i);

                    }
                }

                if (StaticHelper.isSharedEvent)
                {
                    FileStuff.insertLocalEvent(StaticHelper.gameName,
                         "P",
                         StaticHelper.eventDistance,
                         StaticHelper.eventDistanceUnit,
                         eid);
                    foreach (Participant p in compParticipants)
                    {
                        FileStuff.insertLocalparticipant(p.FirstName, p.LastName, p.Pid);
                    }


                }



                saveScoresToFile(compEventScores);
                if (StaticHelper.isSharedEvent)
                {

                    await DBStuff.insertSharedEventDetails(eid, compEventScores);
                    var sharedEventStatus = await DBStuff.updateSharedEvent(eid);
                    if (sharedEventStatus == "Done")
                    {
                        var finalResults =
                               await DBStuff.GetFinalSharedEventResultsAsync(eid);
                        await formatAndSendResults(eid, finalResults);
                       

                        await DisplayAlert("Sending Final Results", "Emails have been sent to all participants who played.  Well Done!", "Close");


                    }
                }

                btnNext.IsVisible = false;
                btnBackToStart.IsVisible = true;
            }
            else
            {
                setScoreRow();
                eRnd.Text = shootRound.ToString();
                RoundNum.Text = shootRound.ToString();
                Shooter.Text = String.Format("{0} ({1})", compParticipants[compIndx].FirstName + " " + compParticipants[compIndx].LastName, numArrows);

            }

        }
    }


    void setCount(object sender)
    {
        var btn = (Label)sender;
        if (btn.Text.IndexOf("Miss") >= 0)
        {
            escr0++;
            eScr0.Text = escr0.ToString();
            numMissed++;
        }
        else if (btn.Text.IndexOf("1") >= 0)
        {
            escr1++;
            eScr1.Text = escr1.ToString();
        }
        else if (btn.Text.IndexOf("2") >= 0)
        {
            escr2++;
            eScr2.Text = escr2.ToString();
        }
        else if (btn.Text.IndexOf("3") >= 0)
        {
            escr3++;
            eScr3.Text = escr3.ToString();
        }
        else if (btn.Text.IndexOf("4") >= 0)
        {
            escr4++;
            eScr4.Text = escr4.ToString();
        }

        numArrows--;
        Shooter.Text = String.Format("{0} ({1})", compParticipants[compIndx].FirstName + " " + compParticipants[compIndx].LastName, numArrows);
    }


    void setScoreRow()
    {
        roundScore rs = new roundScore();
        var tmpRnd = new Label { Text = eRnd.Text };
        tmpRnd.BackgroundColor = Colors.White;
        tmpRnd.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];
        var tmpSc0 = new Label { Text = eScr0.Text };
        tmpSc0.BackgroundColor = Colors.Purple;
        tmpSc0.Style = (Style)Application.Current.Resources["LargeBoldLabelWhite"];
        var tmpSc1 = new Label { Text = eScr1.Text };
        tmpSc1.BackgroundColor = Color.FromRgb(203, 203, 203);
        tmpSc1.Style = (Style)Application.Current.Resources["LargeBoldLabelWhite"];
        var tmpSc2 = new Label { Text = eScr2.Text };
        tmpSc2.BackgroundColor = Color.FromRgb(120, 120, 193);
        tmpSc2.Style = (Style)Application.Current.Resources["LargeBoldLabelWhite"];
        var tmpSc3 = new Label { Text = eScr3.Text };
        tmpSc3.BackgroundColor = Color.FromRgb(193, 120, 120);
        tmpSc3.Style = (Style)Application.Current.Resources["LargeBoldLabelWhite"];
        var tmpSc4 = new Label { Text = eScr4.Text };
        tmpSc4.BackgroundColor = Color.FromRgb(255, 236, 134);
        tmpSc4.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];

        // Score the round ....
        if (eScr0.Text == "") eScr0.Text = "0";
        if (eScr1.Text == "") eScr1.Text = "0";
        if (eScr2.Text == "") eScr2.Text = "0";
        if (eScr3.Text == "") eScr3.Text = "0";
        if (eScr4.Text == "") eScr4.Text = "0";
        double rndScore = Convert.ToInt32(eScr1.Text) + (Convert.ToInt32(eScr2.Text) * 2) + (Convert.ToInt32(eScr3.Text) * 3) + (Convert.ToInt32(eScr4.Text) * 4);
        rndScore = (rndScore - escr0) / (1 + (.05 * numTries));

        var tmpSSc = new Label { Text = rndScore.ToString("0.#") };
        tmpSSc.BackgroundColor = Colors.DarkGreen;
        tmpSSc.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];

        Grid compGrid = scoreGrids[compIndx];
        compGrid.RowDefinitions.Add(new RowDefinition { Height = 40 });
        Grid.SetRow(tmpRnd, (shootRound - 1));
        Grid.SetColumn(tmpRnd, 0);
        compGrid.Children.Add(tmpRnd);

        Grid.SetRow(tmpSc0, (shootRound - 1));
        Grid.SetColumn(tmpSc0, 1);
        compGrid.Children.Add(tmpSc0);

        Grid.SetRow(tmpSc1, (shootRound - 1));
        Grid.SetColumn(tmpSc1, 2);
        compGrid.Children.Add(tmpSc1);

        Grid.SetRow(tmpSc2, (shootRound - 1));
        Grid.SetColumn(tmpSc2, 3);
        compGrid.Children.Add(tmpSc2);

        Grid.SetRow(tmpSc3, (shootRound - 1));
        Grid.SetColumn(tmpSc3, 4);
        compGrid.Children.Add(tmpSc3);

        Grid.SetRow(tmpSc4, (shootRound - 1));
        Grid.SetColumn(tmpSc4, 5);
        compGrid.Children.Add(tmpSc4);

        Grid.SetRow(tmpSSc, (shootRound - 1));
        Grid.SetColumn(tmpSSc, 6);
        compGrid.Children.Add(tmpSSc);


        //Save round score
        rs.round = eRnd.Text;
        rs.pid = compParticipants[compIndx].Pid;
        rs.missing = System.Convert.ToInt32(eScr0.Text);
        rs.ring1 = System.Convert.ToInt32(eScr1.Text);
        rs.ring2 = System.Convert.ToInt32(eScr2.Text);
        rs.ring3 = System.Convert.ToInt32(eScr3.Text);
        rs.ring4 = System.Convert.ToInt32(eScr4.Text);
        rs.summaryscore = rndScore;

        compEventScores.Add(eRnd.Text + "-" + compParticipants[compIndx].Pid, rs);


        // Clear for next round
        escr0 = 0;
        escr1 = 0;
        escr2 = 0;
        escr3 = 0;
        escr4 = 0;
        numArrows = maxArrows;
        numMissed = 0;
        prevMissed = 0;
        numTries = 0;
        eScr0.Text = "";
        eScr1.Text = "";
        eScr2.Text = "";
        eScr3.Text = "";
        eScr4.Text = "";
        lbleRnd.Focus();
        if (compIndx >= (compParticipants.Count - 1))
        {
            compIndx = 0;
            shootRound++;
        }
        else
        {
            compIndx++;
        }
    }
    void setScoreSummaryRow(int parcipIndx)
    {
        roundScore rs = new roundScore();
        var tmpRnd = new Label { Text = "Total" };
        tmpRnd.BackgroundColor = Colors.White;
        tmpRnd.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];
        var tmpSc0 = new Label { Text = "" };
        tmpSc0.BackgroundColor = Colors.White;
        tmpSc0.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];
        var tmpSc1 = new Label { Text = "" };
        tmpSc1.BackgroundColor = Colors.White;
        tmpSc1.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];
        var tmpSc2 = new Label { Text = "" };
        tmpSc2.BackgroundColor = Colors.White;
        tmpSc2.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];
        var tmpSc3 = new Label { Text = "" };
        tmpSc3.BackgroundColor = Colors.White;
        tmpSc3.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];
        var tmpSc4 = new Label { Text = "" };
        tmpSc4.BackgroundColor = Colors.White;
        tmpSc4.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];

        double eventScore = 0;
        foreach (var kvp in compEventScores)
        {
            string key = kvp.Key;
            roundScore rshold = kvp.Value;
            if (key.EndsWith("-" + compParticipants[parcipIndx].Pid))
            {
                eventScore += rshold.summaryscore;
            }
        }

        var tmpSSc = new Label { Text = eventScore.ToString("0.#") };
        tmpSSc.BackgroundColor = Colors.DarkGreen;
        tmpSSc.Style = (Style)Application.Current.Resources["LargeBoldLabelBlack"];

        Grid compGrid = scoreGrids[parcipIndx];
        compGrid.RowDefinitions.Add(new RowDefinition { Height = 40 });
        Grid.SetRow(tmpRnd, (shootRound - 1));
        Grid.SetColumn(tmpRnd, 0);
        compGrid.Children.Add(tmpRnd);

        Grid.SetRow(tmpSc0, (shootRound - 1));
        Grid.SetColumn(tmpSc0, 1);
        compGrid.Children.Add(tmpSc0);

        Grid.SetRow(tmpSc1, (shootRound - 1));
        Grid.SetColumn(tmpSc1, 2);
        compGrid.Children.Add(tmpSc1);

        Grid.SetRow(tmpSc2, (shootRound - 1));
        Grid.SetColumn(tmpSc2, 3);
        compGrid.Children.Add(tmpSc2);

        Grid.SetRow(tmpSc3, (shootRound - 1));
        Grid.SetColumn(tmpSc3, 4);
        compGrid.Children.Add(tmpSc3);

        Grid.SetRow(tmpSc4, (shootRound - 1));
        Grid.SetColumn(tmpSc4, 5);
        compGrid.Children.Add(tmpSc4);

        Grid.SetRow(tmpSSc, (shootRound - 1));
        Grid.SetColumn(tmpSSc, 6);
        compGrid.Children.Add(tmpSSc);

    }



    void saveScoresToFile(Dictionary<string, roundScore> saveScores)

    {
        foreach (var p in compEventScores)
        {

            roundScore rs = p.Value;
            FileStuff.insertLocalRound(eid,
                        rs.pid, rs.round,
                        rs.missing,
                        rs.ring1,
                        rs.ring2,
                        rs.ring3,
                        rs.ring4,
                        rs.summaryscore);


        }
    }

    private async Task formatAndSendResults(string shared_event_id, FinalSharedEventResults finalResults)
    {
        if (finalResults?.Event == null) return;


        var recips = (await DBStuff.GetSharedEventRecipientEmails(shared_event_id)).ToList();
        foreach (var rec in recips)
        {
            var htmlBody = await SharedEventResultsEmailBuilder.BuildHtmlAsync(
                finalResults, rec.ParticipantName);
            var textBody = SharedEventResultsEmailBuilder.BuildText(
                finalResults, rec.ParticipantName);

          await SMTPSender.sendEmail( rec.LoginId,
              $"Straight Shot Final Results — {finalResults.Event.SharedEventName}",
                htmlBody);

        }
    }
}
