// Stand-in for the mail server that StraightShot sends its invitation and final-results e-mails
// through: an SMTP server on 127.0.0.1 (the SmtpServer package does the SMTP work) that keeps every
// message it receives. Each message is written to the folder as NNNN.html (the HTML body, headed by
// its To and Subject) and listed in messages.log; a line is printed for each.
//   dotnet MailSink.dll [--port 2525] [--dir mail]
using System.Buffers;
using System.Net;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

int port = 2525;
string dir = Path.Combine(Environment.CurrentDirectory, "mail");
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--dir") dir = Path.GetFullPath(args[++i]);
}
Directory.CreateDirectory(dir);

var options = new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
    .Build();
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new FolderMessageStore(dir));
var server = new SmtpServer.SmtpServer(options, services);
Console.WriteLine($"MailSink listening on 127.0.0.1:{port}, keeping mail in {dir}");
await server.StartAsync(CancellationToken.None);

/// <summary>Keeps each message received in the folder.</summary>
sealed class FolderMessageStore : MessageStore
{
    readonly string dir;
    readonly object gate = new();
    int count;

    public FolderMessageStore(string dir)
    {
        this.dir = dir;
        count = Directory.GetFiles(dir, "*.html").Length;
    }

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var message = await MimeMessage.LoadAsync(new MemoryStream(buffer.ToArray()), cancellationToken);
        string to = string.Join(", ", message.To.Mailboxes.Select(m => m.Address));
        lock (gate)
        {
            string file = Path.Combine(dir, $"{++count:D4}.html");
            File.WriteAllText(file, $"<!-- To: {to} -->\n<!-- Subject: {message.Subject} -->\n{message.HtmlBody ?? message.TextBody}");
            File.AppendAllText(Path.Combine(dir, "messages.log"), $"{Path.GetFileName(file)}\t{to}\t{message.Subject}\n");
            Console.WriteLine($"MAIL {Path.GetFileName(file)} to {to}: {message.Subject}");
        }
        return SmtpResponse.Ok;
    }
}
