/*
 * Runs the Emailer against an in-process SmtpServer and checks what actually reaches it. Each test
 * instance builds a fresh Store, a one-hour self-signed certificate and a server on a free
 * loopback port. It then points SMTP_HOST and SMTP_PORT at that server, and Dispose cancels the
 * server through the shared token. Assertions cover the envelope sender and recipients, the raw
 * header and body text, and whether the session ran over TLS. The retry test instead aims the
 * Emailer at a port with no listener and starts the server there two seconds later.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Velrofen.Emailer.Emailer;
using Xunit;

public class EmailerTests : IDisposable
{
    /// <summary>
    /// Secure records context.Pipe.IsSecure, so a test can tell whether the message arrived over a
    /// TLS-upgraded connection.
    /// </summary>
    record Received(string From, string[] To, string Text, bool Secure);

    class Store : MessageStore
    {
        public readonly List<Received> Messages = new();

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // SaveAsync runs on server session tasks while the test thread reads Messages, so
            // additions are serialized on the list itself.
            lock (Messages)
                Messages.Add(new(transaction.From.AsAddress(), transaction.To.Select(m => m.AsAddress()).ToArray(),
                    Encoding.UTF8.GetString(buffer.ToArray()), context.Pipe.IsSecure));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    readonly Store store = new();
    readonly CancellationTokenSource stop = new();
    readonly Emailer emailer = new();
    /// <summary>
    /// The certificate has no subject alternative names, so host-name checks would reject it; the
    /// callback below accepts it by equality instead.
    /// </summary>
    readonly X509Certificate2 certificate = new CertificateRequest("CN=localhost", RSA.Create(), HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddHours(1));

    public EmailerTests()
    {
#pragma warning disable SYSLIB0014
        // The callback is process-wide and accepts only this instance's certificate, so each new
        // test instance replaces the previous one's rule.
        ServicePointManager.ServerCertificateValidationCallback = (_, c, _, _) => c.Equals(certificate);
        Start(FreePort());
    }

    void Start(int port)
    {
        var options = new SmtpServerOptionsBuilder().Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate)).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(store);
        // The start task is discarded; the server keeps listening until Dispose cancels stop.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
        // These variables are process-wide, so the latest Start decides where every later send
        // goes.
        Environment.SetEnvironmentVariable("SMTP_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("SMTP_PORT", port.ToString());
    }

    public void Dispose() => stop.Cancel();

    static int FreePort()
    {
        // Binding port 0 makes the OS pick an unused port, which is read back and released for the
        // server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task SendsPlainTextEmail()
    {
        Assert.True(await emailer.CreateAndSendEmail("to@mail.example", "To Name", "Hello subject", "Hello body"));

        var message = Assert.Single(store.Messages);
        Assert.Equal("noreply@sender.example", message.From);
        Assert.Equal(new[] { "to@mail.example" }, message.To);
        Assert.Contains("From: \"Notifier-LC\" <noreply@sender.example>", message.Text);
        Assert.Contains("Subject: Hello subject", message.Text);
        Assert.Contains("Content-Type: text/plain", message.Text);
        // The blank line separating headers from body sits right before the body text.
        Assert.EndsWith("\r\n\r\nHello body\r\n", message.Text);
        Assert.True(message.Secure);
    }

    [Theory]
    [InlineData("Bcc Name", true)]
    [InlineData("", false)]
    public async Task SendsHtmlWithBlindCopyOnlyWhenBothBccFieldsAreSet(string bccName, bool copied)
    {
        Assert.True(await emailer.CreateAndSendEmailAsync("to@mail.example", "To", "bcc@mail.example", bccName,
            "Subject", "<b>Hi</b>", isHtml: true));

        var message = Assert.Single(store.Messages);
        Assert.Contains("Content-Type: text/html", message.Text);
        Assert.Equal(copied, message.To.Contains("bcc@mail.example"));
        // The blind copy may appear only in the envelope recipients, never in the transmitted
        // headers or body.
        Assert.DoesNotContain("bcc@mail.example", message.Text);
    }

    [Fact]
    public async Task SendsFileAttachments()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var names = new[] { "one.txt", "two.bin" };
        foreach (var name in names)
            File.WriteAllText(Path.Combine(dir, name), "data of " + name);

        Assert.True(await emailer.CreateAndSendEmail("to@mail.example", "To", "Files", "See files",
            attachments: names.Select(name => Path.Combine(dir, name))));

        var text = Assert.Single(store.Messages).Text;
        // Splitting on the marker yields one more piece than there are matches, so 3 means exactly
        // two octet-stream parts.
        Assert.Equal(3, text.Split("Content-Type: application/octet-stream").Length);
        foreach (var name in names)
        {
            Assert.Contains("name=" + name, text);
            // Each attachment's content travels base64-encoded, so the encoded form of its text
            // must appear.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("data of " + name)), text);
        }
    }

    [Fact]
    public async Task NullRecipientGoesToDefaultAddress()
    {
        Assert.True(await emailer.CreateAndSendEmail(null, "Someone", "Subject", "Body"));

        Assert.Equal(new[] { "recipient@mail.example" }, Assert.Single(store.Messages).To);
    }

    [Fact]
    public async Task RetriesOnceWhenTheServerIsDown()
    {
        // No server listens on this port yet, so the first attempt must fail; the server starts
        // there after two seconds.
        var port = FreePort();
        Environment.SetEnvironmentVariable("SMTP_PORT", port.ToString());
        var sending = Task.Run(() => emailer.CreateAndSendEmail("to@mail.example", "To", "Subject", "Body"));
        await Task.Delay(2000);
        Start(port);

        Assert.True(await sending);
        // Exactly one stored message shows the retry succeeded without sending twice.
        Assert.Single(store.Messages);
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("to@mail.example", "/no/such/file.bin")]
    public async Task FailuresReturnFalseAndSendNothing(string to, string attachment)
    {
        // An empty recipient or a missing attachment file both make the call return false before
        // anything reaches the server.
        Assert.False(await emailer.CreateAndSendEmail(to, "To", "Subject", "Body",
            attachments: attachment == null ? null : new[] { attachment }));
        Assert.Empty(store.Messages);
    }
}
