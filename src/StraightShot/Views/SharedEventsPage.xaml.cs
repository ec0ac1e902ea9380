/*
 * Shows the shared events fetched from DBStuff, rebuilding the list each time the page appears.
 * Rows whose HasRound is non-null get a "*" prefix, and a row can be selected only when HasRound
 * is null or whitespace. Selecting a row fills a details panel, and the id label in that panel
 * carries the shared event id to the build action. The build action loads the event and its
 * participants into StaticHelper fields before opening EventDetails, and creating a shared event
 * first tests the remote connection.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using SelreTix.Data.Models;
using StraightShot.Models;
using StraightShot.Services;
using StraightShot.ViewModels;
using System;

namespace StraightShot.Views
{

    public partial class SharedEventsPage : ContentPage
    {
        /// <summary>
        /// An observable collection, so each Clear and Add updates the bound list on screen without
        /// resetting the binding.
        /// </summary>
        public ObservableCollection<SharedEventItem> SharedEvents { get; } = new();

        public SharedEventsPage()
        {
            InitializeComponent();
            // XAML bindings such as SharedEvents resolve against the page itself.
            BindingContext = this;
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so the list also refreshes when the user comes back from a
            // pushed page.
            await LoadSharedEvents();
        }
        private async Task LoadSharedEvents()
        {
            List<SharedEventDisplay> dataEvents = await DBStuff.getSharedEvents();

            // Clearing before refilling keeps repeated loads from duplicating rows.
            SharedEvents.Clear();
            foreach (SharedEventDisplay item in dataEvents)
            {
                // A null HasRound gives no prefix and "x" gives "*"; an empty HasRound also gets
                // "*", yet IsSelectable below still allows that row.
                string startName = item.HasRound == null ? "" : "*";
                SharedEvents.Add(new SharedEventItem
                {
                    EventName = startName + item.EventName,
                    Owner = item.CreatorName + " -> " + item.InviteeName,
                    Status = item.EventStatus,
                    SharedEventId = item.SharedEventId,
                    IsSelectable = string.IsNullOrWhiteSpace(item.HasRound)
                });
            }
        }

        private async void OnCreateSharedEventClicked(object sender, EventArgs e)
        {
            // The flag is set before the connection test, so it stays true even when the alert is
            // shown.
            StaticHelper.isSharedEvent = true;
            await DBStuff.testRemoteConnection();
            if (!DBStuff.userRemoteLoggedIn)
            {
                await DisplayAlert("Not Logged In", "You must have an active remote connection to create a shared event.", "OK");
            }
            else
            {
                await Navigation.PushAsync(new StartEvent());
                LoadSharedEvents();
            }
        }

        private async void OnSharedEventSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // CurrentSelection is empty when the selection is cleared, which leaves selected null.
            var selected = e.CurrentSelection?.FirstOrDefault() as SharedEventItem;

            if (selected is null)
            {
                DetailsPanel.IsVisible = false;
                return;
            }

            // extra safety if model flag not set earlier
            if (!selected.IsSelectable)
            {
                ((CollectionView)sender).SelectedItem = null; // unselect
                // Clearing SelectedItem raises this handler again with an empty selection, and
                // that pass hides the details panel.
                return;
            }

            ShowDetails(selected);
        }

        private async void OnBuildLocalEventClicked(object sender, EventArgs e)
        {
            //get the id
            StaticHelper.isSharedEvent=true;
            // Reads the id that ShowDetails wrote into the label, which holds an empty string if
            // the item had no SharedEventId.
            StaticHelper.shared_event_id = DetailsEventIdLabel.Text;
            Event? newEvent = await DBStuff.getSharedEvent(StaticHelper.shared_event_id);
            // The event may be gone from the server, or the server out of reach.
            if (newEvent?.SharedEid == null)
            {
                await DisplayAlert("Shared Event", "This shared event could not be loaded from the server.", "OK");
                return;
            }
            // Participants are looked up by the logged-in user id together with the shared event
            // id.
            StaticHelper.SelectedParticipants = await DBStuff.getSharedEventParticipants(FileStuff.LoggedInUserId, StaticHelper.shared_event_id);
            StaticHelper.gameName = newEvent.EventName;
            StaticHelper.eid = newEvent.SharedEid;
            // Event settings are copied into StaticHelper before navigation.
            StaticHelper.maxRounds = (int)newEvent.RoundsToComplete;
            StaticHelper.maxArrows = (int)newEvent.EventNumArrows;
            StaticHelper.eventDistance = (int)newEvent.EventDistance;
            StaticHelper.eventDistanceUnit = newEvent.EventDistanceUnit;

            await Navigation.PushAsync(new EventDetails());


        }

        // ========== Show selected event info ==========
        #region ShowDetails
        private void ShowDetails(SharedEventItem item)
        {
            // Each label keeps a fixed prefix in front of its value.
            DetailsEventNameLabel.Text = "Event:  " + item.EventName;
            DetailsOwnerLabel.Text = "Owner:  " + item.Owner;
            DetailsStatusLabel.Text = "Status: " + item.Status;
            DetailsEventIdLabel.Text = item.SharedEventId ?? "";
            DetailsPanel.IsVisible = true;
        }
        #endregion

    }
}
