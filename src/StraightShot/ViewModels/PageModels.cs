namespace StraightShot.ViewModels
{
    /// <summary>
    /// Binding contexts of the pages: each gives the Title the page binds.
    /// </summary>
    public class AboutViewModel
    {
        public string Title { get; set; } = "About";
    }

    public class ActionPageModel
    {
        public string Title { get; set; } = "Actions";
    }

    public class StartEventModel
    {
        public string Title { get; set; } = "New Event";
    }

    public class EventDetailsModel
    {
        public string Title { get; set; } = "Scoring";
    }

    public class ParticipantsPageModel
    {
        public string Title { get; set; } = "Participants";
        public string IconSource { get; set; } = "participants.png";
    }
}
