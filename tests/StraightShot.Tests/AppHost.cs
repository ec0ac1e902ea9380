using System.Diagnostics;
using System.Text;
using Microsoft.Data.Sqlite;
using MySqlConnector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StraightShot.Tests;

/// <summary>
/// Runs StraightShot through stubs/HeadlessHost as a separate process on one data folder, pointed
/// at the MariaDB server on 127.0.0.1 and at the tests' mail sink.
/// </summary>
public sealed class AppHost
{
    public const int MailPort = 2526;
    public static readonly string Root = FindRoot();
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    public string Data { get; }

    public AppHost(string data = null) => Data = data ?? NewFolder();

    /// <summary>The database address the app starts with.</summary>
    public string Address { get; init; } = "127.0.0.1";

    public static string NewFolder() => Directory.CreateTempSubdirectory("straightshot-").FullName;

    public static string Unique(string name) => $"{name}{Guid.NewGuid():N}"[..(name.Length + 8)];

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static string Tool(string project) =>
        Path.Combine(Root, "stubs", project, "bin", Configuration, "net10.0", project + ".dll");

    /// <summary>Starts the app, types the lines (commands and alert answers), and returns what it printed.</summary>
    public string Run(params string[] lines) => Run(lines, null);

    /// <summary>Like Run, but once the app has done the first lines, calls between before it types the rest.</summary>
    public string Run(string[] lines, Action between, params string[] rest)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { Tool("HeadlessHost"), "--data", Data, $"db_ip_address={Address}", "smtp_host=127.0.0.1",
                     $"smtp_port={MailPort}", "smtp_ssl=false" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = new StringBuilder();
        var reading = Task.Run(() =>
        {
            var buffer = new char[4096];
            for (int n; (n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                lock (output) output.Append(buffer, 0, n);
        });
        var errors = process.StandardError.ReadToEndAsync();
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        if (between != null)
        {
            // The host echoes a line once it has done the ones before it.
            process.StandardInput.WriteLine("# between");
            var wait = Stopwatch.StartNew();
            while (!Printed(output).Contains("> # between") && !process.HasExited && wait.Elapsed.TotalSeconds < 120) Thread.Sleep(50);
            between();
            foreach (var line in rest) process.StandardInput.WriteLine(line);
        }
        process.StandardInput.WriteLine("quit");
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException(Printed(output)); }
        reading.Wait();
        return Printed(output) + errors.Result;
    }

    static string Printed(StringBuilder output) { lock (output) return output.ToString(); }

    /// <summary>What the last `show` printed, up to the next command.</summary>
    public static string LastShow(string output)
    {
        string show = output[output.LastIndexOf("> show", StringComparison.Ordinal)..];
        int next = show.IndexOf("\n> ", StringComparison.Ordinal);
        return next < 0 ? show : show[..(next + 1)];
    }

    public string Register(string first, string last, string login, string password) => Run(
        $"type txtFirstName {first}", $"type txtLastName {last}", $"type txtSLoginId {login}", $"type txtSPassword {password}",
        "tap btnSignUp", $"type txtLoginId {login}", $"type txtPassword {password}", "tap Login", "show");

    public string UserId => File.ReadAllLines(Path.Combine(Data, "userlogin.txt"))[0];

    public string ReadFile(string name) => File.ReadAllText(Path.Combine(Data, name));

    public bool Has(string name) => File.Exists(Path.Combine(Data, name));

    public long Local(string sql, params (string, object)[] args)
    {
        using var conn = new SqliteConnection($"Data Source={Path.Combine(Data, "selretix.db")};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public static object Server(string sql, params (string, object)[] args)
    {
        using var conn = new MySqlConnection("Server=127.0.0.1;Database=selretix;User ID=selretix_app;Password=selretix_app");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    /// <summary>Runs a script under scripts/ (the server's start) or a command, and waits for it.</summary>
    public static void Shell(string command)
    {
        using var process = Process.Start(new ProcessStartInfo("bash", new[] { "-c", command }) { WorkingDirectory = Root })!;
        process.WaitForExit();
    }
}
