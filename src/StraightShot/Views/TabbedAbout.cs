namespace StraightShot.Views
{
    /// <summary>
    /// The first page App.OnStart shows: the About tab, then the Actions tab.
    /// </summary>
    public class TabbedAbout : TabbedPage
    {
        public TabbedAbout()
        {
            Children.Add(new AboutPage());
            Children.Add(new ActionPage());
        }
    }
}
