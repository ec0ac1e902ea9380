/*
 * Starts the app with a placeholder page, then prepares the local database and swaps in the tabbed
 * main screen. The constructor puts a centred "Starting..." label inside a NavigationPage so a
 * page exists at once. OnStart logs, initialises the database file in the app data folder, and
 * replaces MainPage only after that completes.
 */
using System;
using Microsoft.Maui.Controls.Internals;
using StraightShot.Services;
using StraightShot.Views;

namespace StraightShot
{
    public partial class App : Application
    {
        public App()
        {
            try
            {
                InitializeComponent();
                // Temporary loader page – ensures a page is available
                // before real UI initializes
                this.MainPage = new NavigationPage(new ContentPage
                {
                    Content = new Label
                    {
                        Text = "Starting...",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        protected override async void OnStart()
        {
            FileStuff.insertLog("App OnStart called");
            base.OnStart();
            try
            {
                //get db path and deal with upgrade or init db
                string dbPath = Path.Combine(FileSystem.AppDataDirectory, "selretix.db");
                FileStuff.insertLog("db path: " + dbPath);
                await DBStuff.InitializeLocalDb(dbPath);
                // If initialisation throws, this line is skipped and the exception is logged, so
                // the placeholder page stays showing.
                MainPage = new NavigationPage(new TabbedAbout());
            }
            catch (Exception ex)
            {
                FileStuff.insertLog(ex.ToString());
            }
        }


      };
    
}
