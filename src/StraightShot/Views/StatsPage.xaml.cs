/*
 * Lets the user pick a participant and one of six statistic views, then shows the result either as
 * a Microcharts chart in GraphitGood or as an HTML table written to a file and opened by the
 * platform. On appearing, the page loads the participant list (only while it is empty) and fetches
 * the HTML template fragments into htmlCodes. The two tabular reports read those fragments, so
 * that fetch must finish before either report runs. LoadAsync is the single entry point from the
 * Load button: it checks both selections, toggles the busy indicator and routes by the chosen
 * option's Id. Every per-participant query passes the selected participant's Pid and the current
 * sqlFilter text to DBStuff.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Transactions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microcharts.Maui;
using Microcharts;
using SkiaSharp;
using SelreTix.Data.Models;
using StraightShot.Services;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using StraightShot.Data;
using SelreTix.Data.Repositories;
using StraightShot.Models;

namespace StraightShot.Views
{
public partial class StatsPage : ContentPage
{
    /// <summary>
    /// The setter compares by reference, so assigning a different Participant instance with the
    /// same Pid still raises PropertyChanged. Because the page is its own BindingContext, bindings
    /// to this property see the change.
    /// </summary>
    public Participant? SelectedParticipant
    {
        get => _selectedParticipant;
        set
        {
            if (ReferenceEquals(_selectedParticipant, value)) return;
            _selectedParticipant = value;
            OnPropertyChanged(nameof(SelectedParticipant));
        }
    }
    private Participant? _selectedParticipant;

    /// <summary>
    /// Filled by LoadpickParticipantsAsync with copies that carry only Pid, FirstName and LastName.
    /// OnAppearing reloads it only while it is empty, so the list persists for the life of the page
    /// instance.
    /// </summary>
    public ObservableCollection<Participant> pickParticipants { get; } = new();
    /// <summary>
    /// LoadAsync dispatches on these Id values, not on their position or name, so each Id must stay
    /// paired with its branch there. An option whose Id is not 1 to 6 would pass validation but
    /// render nothing.
    /// </summary>
    public ObservableCollection<StatsDisplayOption> StatsDisplayOptionsList { get; } = new() {
            new StatsDisplayOption { Id = 1, StatsName = "Shot Avg Pct By Ring" },
            new StatsDisplayOption { Id = 2, StatsName = "Shot Total By Ring" },
            new StatsDisplayOption { Id = 3, StatsName = "Summary Avg By Events" },
            new StatsDisplayOption { Id = 4, StatsName = "Summary Totals By Events" },
            new StatsDisplayOption { Id = 5, StatsName = "Detail Report By Events" },
             new StatsDisplayOption { Id = 6, StatsName = "Summary Report By Events" }
        };

    /// <summary>
    /// Same reference-equality pattern as SelectedParticipant. The value comes from the StatsPicker
    /// handler.
    /// </summary>
    public StatsDisplayOption? SelectedStat
    {
        get => _selectedStat;
        set
        {
            if (ReferenceEquals(_selectedStat, value)) return;
            _selectedStat = value;
            OnPropertyChanged(nameof(SelectedStat));
        }
    }
    private StatsDisplayOption? _selectedStat;

    private bool _isSummaryMode = true;

    /// <summary>
    /// Assigned by getReportHTML on every OnAppearing. Both report builders look up their template
    /// fragments here by HtmlSection name, so it must be populated before a report option is
    /// loaded.
    /// </summary>
    public List<HtmlReportCode> htmlCodes;

        public StatsPage()
    {
        try
        {
            FileStuff.insertLog("Starting Stats Page");
            InitializeComponent();
            // Bindings on this page resolve against the page's own public properties, such as
            // pickParticipants, StatsDisplayOptionsList and the two selections.
            this.BindingContext = this;

            ParticipantPicker.SelectedIndexChanged += ParticipantPicker_SelectedIndexChanged;
            StatsPicker.SelectedIndexChanged += StatsPicker_SelectedIndexChanged;

            // Errors inside LoadAsync are caught and shown there, so this lambda has nothing to
            // handle itself.
            LoadButton.Clicked += async (_, __) => await LoadAsync();
            // This is only the initial filter text. Whatever sqlFilter holds when Load is pressed
            // is passed unchanged as the second argument to the DBStuff statistics queries.
            sqlFilter.Text = "7M-F-4";
        }
        catch (Exception ex)
        {
            // A failure during construction is logged and printed, and the page is still returned,
            // possibly with handlers not wired.
            FileStuff.insertLog("Error:"+ex.ToString());
            System.Console.WriteLine(ex.ToString());
        }
    }

    /// <summary>
    /// This override is async void, so an exception escaping it could not be observed by the
    /// caller; the try/catch keeps every failure inside the method, where it is logged.
    /// </summary>
    protected override async void OnAppearing()
    {
        try
        {
            FileStuff.insertLog("Starting OnAppearing");
            base.OnAppearing();
            // The participant list loads once per page instance. The templates below are refetched
            // on every appearance, so edits to them are picked up when the user returns to the
            // page.
            if (pickParticipants.Count == 0)
                await LoadpickParticipantsAsync();
            await getReportHTML();
        }
        catch (Exception ex)
        {
            FileStuff.insertLog("Error:"+ex.ToString());
            System.Console.WriteLine(ex.ToString());
        }
    }

    private void ParticipantPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        SelectedParticipant = ParticipantPicker.SelectedItem as Participant;
    }

    private void StatsPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        SelectedStat = StatsPicker.SelectedItem as StatsDisplayOption; 
    }

    /// <summary>
    /// Rebuilds pickParticipants from DBStuff.getAllparticipants(0) and preselects the first entry,
    /// so Load can work without the user touching the picker.
    /// </summary>
    private async Task LoadpickParticipantsAsync()
    {
        try
        {
            FileStuff.insertLog("pickParticipants");
            SetBusy(true);

            // load off the UI thread
            if (pickParticipants != null)
                pickParticipants.Clear();
            else
                FileStuff.insertLog("Object is not set");

            // After this await, execution resumes on the captured UI context, so the Add calls
            // below touch the bound collection from the UI thread.
            var pickParticipantsLst =
                await Task.Run(() => DBStuff.getAllparticipants(0));

            FileStuff.insertLog("Processing list " + pickParticipantsLst.Count.ToString());


            foreach (Participant part in pickParticipantsLst)
            {
                // Only the three fields the picker needs are copied into fresh objects. Other
                // Participant data from the query is not kept.
                Participant newPart = new Participant
                {
                    Pid = part.Pid,
                    FirstName = part.FirstName,
                    LastName = part.LastName,
                };

                pickParticipants.Add(newPart);
            }
            FileStuff.insertLog("after Processing list " + pickParticipantsLst.Count.ToString());

            // On an empty result nothing is selected, and LoadAsync will later ask the user to
            // pick a participant.
            if (pickParticipants.Count > 0)
            {
                FileStuff.insertLog("Setting parcip " + pickParticipants[0].LastName);

                SelectedParticipant = pickParticipants[0];

                FileStuff.insertLog("shoving it done parcip " + pickParticipants[0].LastName);

                // Setting the picker too keeps the UI in step with the property. The picker's
                // SelectedIndexChanged handler then assigns the same reference, which the setter
                // ignores.
                ParticipantPicker.SelectedItem = SelectedParticipant;
            }
            FileStuff.insertLog("All done "+pickParticipantsLst.Count.ToString());

            }
            catch (Exception ex)
        {
            // The busy indicator is still cleared in finally, and the page stays usable with
            // whatever the collection holds.
            await DisplayAlert("Error", "Failed to load pickParticipants:\n" + ex.Message, "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Both selections are checked first, each with its own alert. Only then is the busy indicator
    /// turned on, and it is cleared in finally whatever branch runs.
    /// </summary>
    private async Task LoadAsync()
    {
        if (SelectedParticipant == null)
        {
            await DisplayAlert("Pick participant", "Please select a participant.", "OK");
            return;
        }
        if (SelectedStat == null)
        {
            await DisplayAlert("Pick Stat Option", "Please select a Stat Option.", "OK");
            return;
        }
        try
        {
            SetBusy(true);
            // Ids 1 and 2 draw donut charts, 3 and 4 draw line charts, and 5 and 6 write and open
            // HTML reports.
            if (SelectedStat.Id == 1)
                await AvgPctByRing();
            else if (SelectedStat.Id  == 2)
                await TotCntByRing();
            else if (SelectedStat.Id == 3)
                await GraphItLineAVG();
            else if (SelectedStat.Id == 4)
                await GraphItLineTOT();
            else if (SelectedStat.Id == 5)
                await ReportTabularDetails();
            else if (SelectedStat.Id == 6)
                await ReportTabularSummary();
        }
        catch (Exception ex)
        {
            // This is where exceptions from every chart and report method surface, including those
            // the report builders log and then rethrow.
            await DisplayAlert("Error", "Failed to load stats:\n" + ex.Message, "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Draws a five-slice donut of ring percentages: Missed, then Rings 1 to 4, in that fixed order
    /// with fixed colors.
    /// </summary>
    private async Task AvgPctByRing()
    {
            GraphitGood.IsVisible = true;
            // The query result supplies pct_missing, pct_black, pct_blue, pct_red and pct_yellow,
            // each cast to float for the slice size. The text label is the same value with "%"
            // appended, for example 12.5 shows as "12.5%".
            TotalStatsSummary stats = await DBStuff.getParticipantTotalStatsSummary(SelectedParticipant.Pid,sqlFilter.Text);

            var entries = new[]
            {
                new ChartEntry((float)stats.pct_missing)
                {
                    Label = "Missed",
                    ValueLabel =  stats.pct_missing.ToString()+"%",
                    Color = SKColor.Parse("#fff"),
                },
                new ChartEntry((float)stats.pct_black)
                {
                    Label = "Ring 1",
                     ValueLabel =  stats.pct_black.ToString()+"%",
                   Color = SKColor.Parse("#000"),
                },
                new ChartEntry((float)stats.pct_blue)
                {
                    Label = "Ring 2",
                     ValueLabel = stats.pct_blue.ToString()+"%",
                    Color = SKColor.Parse("#1c23a3"),         // blue-ish
                },
                new ChartEntry((float)stats.pct_red)
                {
                    Label = "Ring 3",
                     ValueLabel = stats.pct_red.ToString()+"%",
                    Color = SKColor.Parse("#d51703"),
                },
                new ChartEntry((float)stats.pct_yellow)
                {
                    Label = "Ring 4",
                     ValueLabel = stats.pct_yellow.ToString()+"%",
                    Color = SKColor.Parse("#d5bd03")          // yellow
                },
            };
        // Only the chart assignment is guarded here. A failure at this point is printed to the
        // console and not shown in LoadAsync's alert.
        try
        {
            GraphitGood.Chart = new DonutChart
            {
                BackgroundColor = SKColor.Parse("#a7cef0"),
                Entries = entries,
                LabelTextSize = 40,
                        LabelMode = LabelMode.RightOnly // show category names; options: None, LeftOnly, RightOnly, LeftAndRight
            };
        }
        catch(Exception ex)
        {
            System.Console.WriteLine(ex.ToString());
        }

        }

    /// <summary>
    /// Same layout as AvgPctByRing, but the slices are the raw counts (missing, black, blue, red,
    /// yellow) without a percent sign. With no local try, any failure reaches LoadAsync's alert.
    /// </summary>
    private async Task TotCntByRing()
    {
        GraphitGood.IsVisible = true;
        TotalStatsSummary stats = await DBStuff.getParticipantTotalStatsSummary(SelectedParticipant.Pid,sqlFilter.Text);

        var entries = new[]
        {
                new ChartEntry(stats.missing)
                {
                    Label = "Missed",
                    ValueLabel =  stats.missing.ToString(),
                    Color = SKColor.Parse("#fff"),
                },
                new ChartEntry(stats.black)
                {
                    Label = "Ring 1",
                     ValueLabel =  stats.black.ToString(),
                   Color = SKColor.Parse("#000"),
                },
                new ChartEntry(stats.blue)
                {
                    Label = "Ring 2",
                     ValueLabel = stats.blue.ToString(),
                    Color = SKColor.Parse("#1c23a3"),         // blue-ish
                },
                new ChartEntry(stats.red)
                {
                    Label = "Ring 3",
                     ValueLabel = stats.red.ToString(),
                    Color = SKColor.Parse("#d51703"),
                },
                new ChartEntry(stats.yellow)
                {
                    Label = "Ring 4",
                     ValueLabel = stats.yellow.ToString(),
                    Color = SKColor.Parse("#d5bd03")          // yellow
                },
        };


            GraphitGood.Chart = new DonutChart
            {
                BackgroundColor = SKColor.Parse("#a7cef0"),
                Entries = entries,
                LabelTextSize = 40,
                LabelMode = LabelMode.RightOnly // show category names; options: None, LeftOnly, RightOnly, LeftAndRight
            };

    }

    /// <summary>
    /// Plots one point per event row, in the order the query returns them. Both the point value and
    /// its label are AvgRound, so three events averaging 12.5, 18 and 21 give points labelled
    /// "12.5", "18" and "21".
    /// </summary>
    private async Task GraphItLineAVG()
    {
        GraphitGood.IsVisible = true;
        IReadOnlyList<EventStatRowData> allEvents = await DBStuff.getParticipantEventsSummary(SelectedParticipant.Pid,sqlFilter.Text);
        List<ChartEntry> EntryList = new List<ChartEntry>();
        // The y-axis range is fixed at 0 to 40 and is not derived from the data.
        decimal maxNum = 40.0M;
        decimal minNum = 0.0M;
        int count = 1;

        foreach (EventStatRowData entry in allEvents)
        {
            EntryList.Add(new ChartEntry((float)entry.AvgRound)
            {
                Label = entry.AvgRound.ToString(),
                ValueLabel = "",
                Color = SKColor.Parse("#1b588d"),      
            });
            count++;
        }

        ChartEntry[] ChartEntryList = EntryList.ToArray();

        GraphitGood.Chart = new LineChart
        {
            BackgroundColor = SKColor.Parse("#a7cef0"),
            Entries = ChartEntryList,
            LabelTextSize = 40,
            LineMode = LineMode.Spline,
            LabelOrientation = Orientation.Horizontal, // optional
            MinValue = (float)minNum,
            MaxValue = (float)maxNum,
        };

    }

    /// <summary>
    /// Same as GraphItLineAVG but plots each event's summary value on a fixed 0 to 160 axis with
    /// smaller label text.
    /// </summary>
    private async Task GraphItLineTOT()
    {
        GraphitGood.IsVisible = true;
        IReadOnlyList<EventStatRowData> allEvents = await DBStuff.getParticipantEventsSummary(SelectedParticipant.Pid,sqlFilter.Text);
        List<ChartEntry> EntryList = new List<ChartEntry>();
        decimal maxNum = 160.0M;
        decimal minNum = 0.0M;
        int count = 1;

        foreach (EventStatRowData entry in allEvents)
        {
            EntryList.Add(new ChartEntry((float)entry.summary)
            {
                Label = entry.summary.ToString(),
                ValueLabel = "",
                Color = SKColor.Parse("#f11712"),
            });
            count++;
        }

        ChartEntry[] ChartEntryList = EntryList.ToArray();

        GraphitGood.Chart = new LineChart
        {
            BackgroundColor = SKColor.Parse("#a7cef0"),
            Entries = ChartEntryList,
            LabelTextSize = 30,
            LineMode = LineMode.Spline,
            LabelOrientation = Orientation.Horizontal, // optional
            MinValue = (float)minNum,
            MaxValue = (float)maxNum,
        };

    }

    /// <summary>
    /// Assembles an HTML page from template fragments in htmlCodes, fills one detail row per event
    /// and opens the saved file.
    /// </summary>
    private async Task ReportTabularDetails()
    {


        // Pull the CSS once (no await needed—htmlCodes already fetched)
        string? tableCss =
    htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "table_css", StringComparison.OrdinalIgnoreCase))
            ?.HtmlCode;
        // The title fragment must contain the %title% token, which is replaced with this report's
        // heading.
        string title =
            htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "table_title", StringComparison.OrdinalIgnoreCase))
                ?.HtmlCode;
        string htmlHead =
            htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "dtl_table_head", StringComparison.OrdinalIgnoreCase))
                ?.HtmlCode;
        string htmldtlRow =
            htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "dtl_table_row", StringComparison.OrdinalIgnoreCase))
                ?.HtmlCode;
        // The output order is "<html>", then the CSS fragment, the title, the head fragment with
        // the rows inserted, and finally "</html>".
        string fullReport = "<html>";
        fullReport = fullReport + tableCss;

        string replacedTitle = title.Replace("%title%", "Participant Statistics - Details By Event");

        fullReport = fullReport + replacedTitle;

        try
        {
            // This report uses the detail query, so one row appears per round record. %round% gets
            // the shoot_round text here rather than a count.
            IReadOnlyList<EventStatRowData> allEvents = await DBStuff.getParticipantEventsDetail(SelectedParticipant.Pid,sqlFilter.Text);
            string replacedHead = htmlHead;
            string allrows = string.Empty;
            foreach (EventStatRowData entry in allEvents)
            {
                // Each row starts from a fresh copy of the template, and the tokens are replaced
                // one by one. The score is formatted to two decimals, so a summary of 37.5 becomes
                // "37.50".
                string eventRow = htmldtlRow;
                eventRow = eventRow.Replace("%date%", entry.event_name);
                eventRow = eventRow.Replace("%name%", entry.fname + " " + entry.lname);
                eventRow = eventRow.Replace("%round%", entry.shoot_round);
                eventRow = eventRow.Replace("%miss%", entry.Missed.ToString());
                eventRow = eventRow.Replace("%one%", entry.ring1.ToString());
                eventRow = eventRow.Replace("%two%", entry.ring2.ToString());
                eventRow = eventRow.Replace("%three%", entry.ring3.ToString());
                eventRow = eventRow.Replace("%four%", entry.ring4.ToString());
                eventRow = eventRow.Replace("%score%", entry.summary.ToString("0.00"));
                allrows = allrows + eventRow;
            }  
            // The head fragment marks the row slot with the bare word "allrows", with no percent
            // signs. Every occurrence of that word is replaced with the concatenated rows.
            replacedHead = replacedHead.Replace("allrows", allrows);
            fullReport = fullReport + replacedHead;
            fullReport = fullReport + "</html>";
            // Each run overwrites stats.html in the app data directory. The summary report writes
            // the same path.
            string outPath = Path.Combine(FileSystem.AppDataDirectory, "stats.html");
            File.WriteAllText(outPath, fullReport);
            // The file is handed to whatever app the platform chooses for text/html. Any failure
            // here is logged and passed on to LoadAsync's alert.
            await Launcher.OpenAsync(new OpenFileRequest("View stats", new ReadOnlyFile(outPath, "text/html")));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine(ex.Message);
            FileStuff.insertLog(ex.ToString());
            // The bare throw keeps the original stack trace and lets LoadAsync show the message to
            // the user.
            throw;
        }
    }

    /// <summary>
    /// Mirrors ReportTabularDetails but uses the sum_table_head and sum_table_row fragments with
    /// the per-event summary query.
    /// </summary>
    private async Task ReportTabularSummary()
        {


        // Pull the CSS once (no await needed—htmlCodes already fetched)
        string? tableCss =
    htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "table_css", StringComparison.OrdinalIgnoreCase))
            ?.HtmlCode;
        string title =
            htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "table_title", StringComparison.OrdinalIgnoreCase))
                ?.HtmlCode;
        string htmlHead =
            htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "sum_table_head", StringComparison.OrdinalIgnoreCase))
                ?.HtmlCode;
        string htmldtlRow =
            htmlCodes.FirstOrDefault(h => string.Equals(h.HtmlSection, "sum_table_row", StringComparison.OrdinalIgnoreCase))
                ?.HtmlCode;
        string fullReport = "<html>";
        fullReport = fullReport + tableCss;

        string replacedTitle = title.Replace("%title%", "Participant Statistics - Summary By Event");

        fullReport = fullReport + replacedTitle;

        try
        {
            IReadOnlyList<EventStatRowData> allEvents = await DBStuff.getParticipantEventsSummary(SelectedParticipant.Pid,sqlFilter.Text);
            string replacedHead = htmlHead;
            string allrows = string.Empty;
            foreach (EventStatRowData entry in allEvents)
            {
                string eventRow = htmldtlRow;
                eventRow = eventRow.Replace("%date%", entry.event_name);
                eventRow = eventRow.Replace("%name%", entry.fname + " " + entry.lname);
                // Here %round% is the number of rounds in the event. %avg% and %total% below are
                // filled from AvgRound and MaxRound, each formatted to two decimals.
                eventRow = eventRow.Replace("%round%", entry.NumRounds.ToString());
                eventRow = eventRow.Replace("%miss%", entry.Missed.ToString());
                eventRow = eventRow.Replace("%one%", entry.ring1.ToString());
                eventRow = eventRow.Replace("%two%", entry.ring2.ToString());
                eventRow = eventRow.Replace("%three%", entry.ring3.ToString());
                eventRow = eventRow.Replace("%four%", entry.ring4.ToString());
                eventRow = eventRow.Replace("%score%", entry.summary.ToString("0.00"));
                eventRow = eventRow.Replace("%avg%", entry.AvgRound.ToString("0.00"));
                eventRow = eventRow.Replace("%total%", entry.MaxRound.ToString("0.00"));
                allrows = allrows + eventRow;
            }  
            // The "allrows" marker works the same as in the detail report.
            replacedHead = replacedHead.Replace("allrows", allrows);
            fullReport = fullReport + replacedHead;
            fullReport = fullReport + "</html>";
            // This writes the same file the detail report uses, so opening one report replaces the
            // other's output.
            string outPath = Path.Combine(FileSystem.AppDataDirectory, "stats.html");
            File.WriteAllText(outPath, fullReport);
            await Launcher.OpenAsync(new OpenFileRequest("View stats", new ReadOnlyFile(outPath, "text/html")));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine(ex.Message);
            FileStuff.insertLog(ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// Replaces the whole template list on each call, and that list is the only source the report
    /// builders read.
    /// </summary>
    private async Task getReportHTML()
    {
        htmlCodes = await DBStuff.getAllHTMLCode();
    }

    /// <summary>
    /// Builds a T from the current row of r by matching each column name, ignoring case, to a
    /// property first and then to a field. Columns with no match, and DBNull columns, leave the
    /// member at its default.
    /// </summary>
    public static T MapByName<T>(IDataRecord r) where T : new()
            {
                var obj = new T();
                var t = typeof(T);

                for (int i = 0; i < r.FieldCount; i++)
                {
                    string col = r.GetName(i);
                    // A null column is skipped rather than assigned, so a non-nullable member
                    // keeps its default instead of failing on DBNull.
                    if (r.IsDBNull(i)) continue;

                    var prop = t.GetProperty(col,
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.IgnoreCase);
                    // A read-only property with a matching name falls through to the field lookup
                    // below.
                    if (prop != null && prop.CanWrite)
                    {
                        var value = r.GetValue(i);
                        // Mismatched types go through Convert.ChangeType to the underlying type of
                        // a nullable. For example, an Int64 column mapped to an int? property is
                        // converted to int. A value out of range or not convertible makes
                        // ChangeType throw, which ends the mapping.
                        if (value != null && prop.PropertyType != value.GetType())
                            value = Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                        prop.SetValue(obj, value);
                        continue;
                    }

                    var field = t.GetField(col, System.Reflection.BindingFlags.Instance |
                                                System.Reflection.BindingFlags.Public |
                                                System.Reflection.BindingFlags.NonPublic |
                                                System.Reflection.BindingFlags.IgnoreCase);
                    // This is reached only when no writable property matched, and it uses the same
                    // conversion rule as the property path.
                    if (field != null)
                    {
                        var value = r.GetValue(i);
                        if (value != null && field.FieldType != value.GetType())
                            value = Convert.ChangeType(value, Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType);
                        field.SetValue(obj, value);
                    }
                }
                return obj;
            }

    private void UpdateColumnVisibility()
    {
    }

    /// <summary>
    /// The chained assignment sets IsVisible and IsRunning to the same value, so the spinner shows
    /// only while it runs.
    /// </summary>
    private void SetBusy(bool busy)
    {
        try
        {
            BusyIndicator.IsRunning = BusyIndicator.IsVisible = busy;
        }
        catch { /* ignore if not compiled yet */ }
    }
}
}
