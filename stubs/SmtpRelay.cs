// Stand-in for SendGrid's SMTP relay (smtp.sendgrid.net): prints each message it receives instead of delivering it.
#:package SmtpServer@11.1.0
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

// Serves loopback SMTP_PORT (default 2525) with a one-day self-signed certificate written to
// relay.pem, and answers OK to every message without the login SendGrid's relay requires.
var port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "2525");
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
var request = new CertificateRequest("CN=localhost", RSA.Create(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
File.WriteAllText("relay.pem", certificate.ExportCertificatePem());
var options = new SmtpServerOptionsBuilder().Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate)).Build();
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new PrintingStore());
Console.WriteLine($"Listening on 127.0.0.1:{port}; stop with Ctrl+C");
await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);

class PrintingStore : MessageStore
{
    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        lock (this)
            Console.WriteLine($"MAIL FROM: {transaction.From.AsAddress()}\nRCPT TO: {string.Join(", ", transaction.To.Select(m => m.AsAddress()))}\n{Encoding.UTF8.GetString(buffer.ToArray())}");
        return Task.FromResult(SmtpResponse.Ok);
    }
}
