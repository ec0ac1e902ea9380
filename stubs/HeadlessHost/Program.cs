// Stand-in for the phone: hosts StraightShot without a MAUI workload or a screen. It starts the app
// as a MAUI platform would (MauiProgram.CreateMauiApp, a window, page handlers), shows the current
// page as text and turns typed commands into taps, typing and picks. The README lists the
// commands.
using System.Reflection;
using Microcharts.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace HeadlessHost;

/// <summary>
/// Runs the app with no platform. It builds the app from MauiProgram and gives the window, and each
/// page reachable from it, a handler whose platform object is a bare object. It then reads one
/// command per input line, acts on the element tree through properties and reflection, and pumps
/// the UI loop after each command. All output is text: each input line is echoed, show prints the
/// current page, and alerts and prompts take their answer from the next input line.
/// </summary>
public static class Program
{
    static UiLoop loop;
    static Window window;
    static MauiContext context;

    public static int Main(string[] args)
    {
        string data = Path.Combine(Environment.CurrentDirectory, "data");
        var settings = new List<(string, string)>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = Path.GetFullPath(args[++i]);
            else if (args[i].Contains('=')) settings.Add((args[i][..args[i].IndexOf('=')], args[i][(args[i].IndexOf('=') + 1)..]));
        }
        Directory.CreateDirectory(data);

        loop = new UiLoop();
        Essentials.Install(loop, data);
        foreach (var (key, value) in settings)
            Preferences.Default.Set(key, value);

        var mauiApp = StraightShot.MauiProgram.CreateMauiApp();
        context = new MauiContext(new HostServices(mauiApp.Services));
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        window = (Window)((IApplication)app).CreateWindow(null);
        var windowHandler = new PlainElementHandler();
        windowHandler.SetMauiContext(context);
        windowHandler.SetVirtualView(window);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        Pump();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "quit") break;
            try
            {
                Run(parts);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR " + (ex is TargetInvocationException t ? t.InnerException : ex).Message);
            }
            Pump();
        }
        return 0;
    }

    static void Pump()
    {
        if (!loop.RunUntilIdle(AttachPageHandlers))
            Console.WriteLine("(the app is still busy)");
        AttachPageHandlers();
    }

    // ---------------- commands ----------------
    static void Run(string[] parts)
    {
        // tap and tab take the rest of the line; type and pick take one word, then the rest.
        string target = parts.Length > 1 ? parts[1] : "";
        string[] named = target.Split(' ', 2);
        string rest = named.Length > 1 ? named[1] : "";
        switch (parts[0])
        {
            case "show": Show(); break;
            case "tap": Tap(Find(target)); break;
            case "type": TypeInto((Entry)Find(named[0]), rest); break;
            case "pick": Pick(Find(named[0]), rest); break;
            case "tab":
                var tabs = (TabbedPage)Pages().First(p => p is TabbedPage);
                tabs.CurrentPage = tabs.Children.First(c => c.Title == target);
                break;
            case "back": ((NavigationPage)window.Page).PopAsync(); break;
            default: Console.WriteLine("Commands: show, tap T, type T text, pick T index-or-text, tab Title, back, quit"); break;
        }
    }

    static void Tap(Element element)
    {
        switch (element)
        {
            case Button or ImageButton:
                element.GetType().GetMethod("SendClicked", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(element, null);
                break;
            case CheckBox check:
                check.IsChecked = !check.IsChecked;
                break;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        .Invoke(tap, new object[] { view, null });
                break;
            default:
                Console.WriteLine("ERROR nothing happens on a tap of " + Describe(element));
                break;
        }
    }

    static void TypeInto(Entry entry, string text)
    {
        ((IView)entry).IsFocused = true;
        entry.Text = text;
        ((IView)entry).IsFocused = false;
    }

    static void Pick(Element element, string choice)
    {
        if (element is Picker picker)
            picker.SelectedIndex = int.TryParse(choice, out int i) ? i : picker.Items.IndexOf(choice);
        else if (element is CollectionView list)
        {
            var items = list.ItemsSource.Cast<object>().ToList();
            list.SelectedItem = int.TryParse(choice, out int i2) ? items[i2] : items.First(it => ItemText(it).Contains(choice));
        }
        else
            Console.WriteLine("ERROR cannot pick in " + Describe(element));
    }

    // ---------------- the page tree ----------------
    static IEnumerable<Page> Pages()
    {
        var found = new List<Page>();
        void Add(Page page)
        {
            if (page == null || found.Contains(page)) return;
            found.Add(page);
            if (page is NavigationPage nav) foreach (var p in nav.Navigation.NavigationStack) Add(p);
            if (page is TabbedPage tabs) foreach (var p in tabs.Children) Add(p);
        }
        Add(window.Page);
        return found;
    }

    static Page CurrentPage()
    {
        Page page = window.Page;
        while (true)
        {
            if (page is NavigationPage nav && nav.CurrentPage != null) page = nav.CurrentPage;
            else if (page is TabbedPage tabs && tabs.CurrentPage != null) page = tabs.CurrentPage;
            else return page;
        }
    }

    /// <summary>The visible elements of the current page, in tree order.</summary>
    static List<Element> VisibleElements()
    {
        var list = new List<Element>();
        void Walk(IVisualTreeElement element)
        {
            if (element is VisualElement ve && !ve.IsVisible) return;
            if (element is Element e) list.Add(e);
            if (element is CollectionView) return;
            foreach (var child in element.GetVisualChildren()) Walk(child);
        }
        Walk(CurrentPage());
        return list;
    }

    /// <summary>x:Name of each named element of the page (the fields XAML generates).</summary>
    static Dictionary<object, string> Names(Page page)
    {
        var names = new Dictionary<object, string>();
        foreach (var field in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(page) is Element e && !names.ContainsKey(e))
                names[e] = field.Name;
        return names;
    }

    static Element Find(string target)
    {
        var elements = VisibleElements();
        var names = Names(CurrentPage());
        return elements.FirstOrDefault(e => names.TryGetValue(e, out var n) && n == target)
            ?? elements.FirstOrDefault(e => e.AutomationId == target)
            ?? elements.FirstOrDefault(e => (e as Button)?.Text == target || (e as Label)?.Text == target || ImageFile(e) == target)
            ?? throw new InvalidOperationException($"no visible element '{target}' on this page");
    }

    static string ImageFile(Element e) => ((e as Image)?.Source as FileImageSource)?.File;

    static string Describe(Element e, Dictionary<object, string> names = null)
    {
        string name = names != null && names.TryGetValue(e, out var n) ? n : e.AutomationId;
        string id = string.IsNullOrEmpty(name) ? "" : " " + name;
        string off = e is VisualElement { IsEnabled: false } ? " (disabled)" : "";
        return e switch
        {
            Label l => $"Label{id}: {l.Text}{off}",
            Entry en => $"Entry{id}: {en.Text}{off}",
            Button b => $"Button{id}: {b.Text}{off}",
            ImageButton => $"ImageButton{id}{off}",
            Image => $"Image{id}: {ImageFile(e)}",
            CheckBox c => $"CheckBox{id}: {(c.IsChecked ? "[x]" : "[ ]")}{off}",
            Picker p => $"Picker{id}: {(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "(none)")} [{string.Join(" | ", p.Items)}]{off}",
            CollectionView cv => $"CollectionView{id}:" + string.Concat((cv.ItemsSource ?? Array.Empty<object>()).Cast<object>()
                .Select((it, i) => $"\n  [{i}]{(ReferenceEquals(it, cv.SelectedItem) ? "*" : "")} {ItemText(it)}")),
            ChartView chart => $"ChartView{id}: " + (chart.Chart == null ? "(no chart)" : chart.Chart.GetType().Name + " "
                + string.Join(", ", chart.Chart.Entries.Select(en => $"{en.Label} = {en.Value}"))),
            _ => null,
        };
    }

    static string ItemText(object item) => string.Join(", ", item.GetType().GetProperties()
        .Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType == typeof(string) || p.PropertyType.IsPrimitive))
        .Select(p => $"{p.Name}={p.GetValue(item)}"));

    static void Show()
    {
        var page = CurrentPage();
        Console.WriteLine($"[{page.GetType().Name}] {page.Title}");
        var names = Names(page);
        foreach (var e in VisibleElements())
        {
            string text = Describe(e, names);
            if (text != null) Console.WriteLine("  " + text);
        }
    }

    // ---------------- handlers ----------------
    static void AttachPageHandlers()
    {
        foreach (var page in Pages())
            if (page.Handler == null)
            {
                var handler = new PlainViewHandler();
                handler.SetMauiContext(context);
                handler.SetVirtualView(page);
            }
    }

    static string ReadAnswer()
    {
        string answer = Console.ReadLine();
        if (answer != null) Console.WriteLine("> " + answer);
        return answer;
    }

    internal static Task<bool> Alert(Page page, AlertArguments a)
    {
        Console.WriteLine($"ALERT {a.Title}: {a.Message} [{string.Join("/", new[] { a.Accept, a.Cancel }.Where(b => b != null))}]");
        string answer = ReadAnswer();
        bool accepted = a.Cancel == null || string.Equals(answer?.Trim(), a.Accept, StringComparison.OrdinalIgnoreCase);
        a.SetResult(accepted);
        return Task.FromResult(accepted);
    }

    internal static Task<string> Prompt(Page page, PromptArguments a)
    {
        Console.WriteLine($"PROMPT {a.Title}: {a.Message}");
        string answer = ReadAnswer();
        a.SetResult(answer);
        return Task.FromResult(answer);
    }
}

/// <summary>The app's services, plus the alert and prompt a platform would show.</summary>
sealed class HostServices : IServiceProvider, IKeyedServiceProvider
{
    readonly IServiceProvider inner;
    public HostServices(IServiceProvider inner) => this.inner = inner;

    public object GetService(Type serviceType) => serviceType == typeof(IServiceProvider) ? this : inner.GetService(serviceType);

    /// <summary>
    /// Alerts and prompts are answered from a console line, where a device shows a dialog. An alert
    /// with no cancel button counts as accepted whatever is typed.
    /// </summary>
    public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)Program.Alert,
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)Program.Prompt,
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"no service {serviceType} '{serviceKey}'");
}

sealed class PlainElementHandler : ElementHandler<IElement, object>
{
    public PlainElementHandler() : base(ElementHandler.ElementMapper, null) { }
    protected override object CreatePlatformElement() => new object();
}

/// <summary>A page's handler: a push or pop is done at once, as a platform reports when it is.</summary>
sealed class PlainViewHandler : ViewHandler<IView, object>
{
    /// <summary>
    /// A navigation request is reported finished at once with the requested stack. A MAUI platform
    /// handler calls NavigationFinished only after its native navigation has ended, so here a push
    /// or pop never waits on a transition.
    /// </summary>
    static readonly CommandMapper<IView, PlainViewHandler> Commands = new(ViewCommandMapper)
    {
        ["RequestNavigation"] = (handler, view, request) =>
            ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request).NavigationStack),
    };

    public PlainViewHandler() : base(ViewMapper, Commands) { }
    /// <summary>
    /// The platform view is a bare object rather than a native control, so nothing is drawn.
    /// </summary>
    protected override object CreatePlatformView() => new object();
}
