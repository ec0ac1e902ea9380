// Stand-in for the parts of the phone's MAUI platform that StraightShot needs: one UI loop with its
// SynchronizationContext and Dispatcher, and the Essentials services (Preferences, FileSystem,
// Launcher, named font sizes) that the net10.0 build of MAUI leaves unimplemented.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace HeadlessHost;

/// <summary>
/// The host's one UI loop: Post queues work for it, and the count of running async void handlers
/// tells when the app has gone quiet.
/// </summary>
sealed class UiLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();
    int running;
    public Thread Thread { get; } = Thread.CurrentThread;

    public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Thread.CurrentThread == Thread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Post(_ => { try { d(state); } finally { done.Set(); } }, null);
        done.Wait();
    }

    public override void OperationStarted() => Interlocked.Increment(ref running);
    public override void OperationCompleted() => Interlocked.Decrement(ref running);
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>
    /// Runs queued work until no async void handler is running and the queue has stayed empty for
    /// quietMs; gives up after maxMs. beforeEach runs before each piece of work.
    /// </summary>
    public bool RunUntilIdle(Action beforeEach, int quietMs = 150, int maxMs = 30000)
    {
        var total = System.Diagnostics.Stopwatch.StartNew();
        var quiet = System.Diagnostics.Stopwatch.StartNew();
        while (total.ElapsedMilliseconds < maxMs)
        {
            if (queue.TryTake(out var work, 20))
            {
                beforeEach();
                work.Item1(work.Item2);
                quiet.Restart();
            }
            else if (Volatile.Read(ref running) > 0)
                quiet.Restart();
            else if (quiet.ElapsedMilliseconds >= quietMs)
                return true;
        }
        return false;
    }
}

sealed class LoopDispatcher : IDispatcher, IDispatcherProvider
{
    readonly UiLoop loop;
    public LoopDispatcher(UiLoop loop) => this.loop = loop;

    public bool IsDispatchRequired => Thread.CurrentThread != loop.Thread;
    public bool Dispatch(Action action) { loop.Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        loop.OperationStarted();
        Task.Delay(delay).ContinueWith(_ => loop.Post(_ => { try { action(); } finally { loop.OperationCompleted(); } }, null));
        return true;
    }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    public IDispatcher GetForCurrentThread() => this;

    sealed class LoopTimer : IDispatcherTimer
    {
        readonly LoopDispatcher dispatcher;
        Timer timer;
        public LoopTimer(LoopDispatcher dispatcher) => this.dispatcher = dispatcher;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;
        public void Start()
        {
            Stop();
            timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (timer == null) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { timer?.Dispose(); timer = null; }
    }
}

/// <summary>Preferences kept as strings in preferences.json in the data folder.</summary>
sealed class JsonPreferences : IPreferences
{
    readonly string file;
    readonly Dictionary<string, string> values;

    public JsonPreferences(string folder)
    {
        file = Path.Combine(folder, "preferences.json");
        values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new();
    }

    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(values));
    public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(key);
    public void Remove(string key, string sharedName = null) { values.Remove(key); Save(); }
    public void Clear(string sharedName = null) { values.Clear(); Save(); }
    public void Set<T>(string key, T value, string sharedName = null) { values[key] = Convert.ToString(value, CultureInfo.InvariantCulture); Save(); }
    public T Get<T>(string key, T defaultValue, string sharedName = null) =>
        values.TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
}

/// <summary>The app's data folder, and its raw assets beside its assembly.</summary>
sealed class FolderFileSystem : IFileSystem
{
    public FolderFileSystem(string folder) { AppDataDirectory = folder; CacheDirectory = Path.Combine(folder, "cache"); }
    public string AppDataDirectory { get; }
    public string CacheDirectory { get; }
    static string Asset(string name) => Path.Combine(Path.GetDirectoryName(typeof(StraightShot.App).Assembly.Location), name);
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Asset(filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Asset(filename)));
}

/// <summary>Opening a file or address prints it: there is no other app to hand it to.</summary>
sealed class PrintingLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Console.WriteLine("OPEN " + uri); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { Console.WriteLine("OPEN " + request.File.FullPath); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

sealed class FontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Large => 22, NamedSize.Title => 24, _ => 16,
    };
}

static class Essentials
{
    /// <summary>Installs the services the platform would, through MAUI's own internal setters.</summary>
    public static void Install(UiLoop loop, string dataFolder)
    {
        SynchronizationContext.SetSynchronizationContext(loop);
        DispatcherProvider.SetCurrent(new LoopDispatcher(loop));
        const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        typeof(Preferences).GetMethod("SetDefault", any).Invoke(null, new object[] { new JsonPreferences(dataFolder) });
        typeof(Launcher).GetMethod("SetDefault", any).Invoke(null, new object[] { new PrintingLauncher() });
        typeof(FileSystem).GetField("currentImplementation", any).SetValue(null, new FolderFileSystem(dataFolder));
        DependencyService.Register<IFontNamedSizeService, FontSizes>();
    }
}
