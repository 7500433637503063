/*
 * Integration tests for the mail, FTP, JSON-mail and package helpers of CommonToolLibrary, run
 * against services on the loopback interface. Servers holds the endpoints and two helpers: Temp
 * writes a file into a fresh temporary directory, and Mail finds the delivered message containing
 * a given marker, which is why each test tags its traffic with a new Guid. JsonReceiver starts
 * listening before the call under test and, on a background task, plays the server side of one
 * SimpleJSON exchange, which the test then awaits through its Received task. The package tests
 * build one zip through several separate calls and read it back.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommonToolLibrary;
using CommonToolLibrary.NetworkFileCommunication;
using Xunit;

namespace Tests
{
    /// <summary>The servers on loopback that .ci/run starts (see the README), and the JSON receiver.</summary>
    static class Servers
    {
        public const string SmtpHost = "127.0.0.1", MailDir = "/tmp/ctl-mail/new";
        public const int SmtpPort = 2525;
        public static readonly Uri Ftp = new Uri("ftp://127.0.0.1:2121/");
        public const string FtpUser = "tester", FtpPassword = "secret";

        /// <summary>
        /// Reads every file in the mail directory and keeps the one containing the marker; Single
        /// throws when no message or more than one matches, which is why callers pass a Guid-tagged
        /// subject.
        /// </summary>
        public static string Mail(string text) =>
            Directory.GetFiles(MailDir).Select(File.ReadAllText).Single(m => m.Contains(text));

        public static string Temp(string name, string content)
        {
            // A new directory per call keeps tests that run in parallel from overwriting each
            // other's files, even when they use the same file name.
            var dir = Path.Combine(Path.GetTempPath(), "ctl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), content);
            return Path.Combine(dir, name);
        }
    }

    /// <summary>
    /// The e-mailing service SimpleJSON talks to: takes one connection on the port the settings name,
    /// reads the JSON, answers, reads the attachments by their lengths and answers again.
    /// </summary>
    sealed class JsonReceiver : IDisposable
    {
        /// <summary>
        /// The port comes from the SimpleJSONServerPort app setting; int.Parse throws when it is
        /// missing, so the receiver cannot be built without it.
        /// </summary>
        readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["SimpleJSONServerPort"]));
        /// <summary>
        /// Completes with the parsed email and all attachment bytes, or with (null, null) when the
        /// peer closes before sending complete JSON.
        /// </summary>
        public readonly Task<(SimpleJSONEmail Email, byte[] Attachments)> Received;

        public JsonReceiver(string firstAnswer = "Received")
        {
            // Listening starts in the constructor, before the caller sends anything, so a
            // connection made right after construction is not refused.
            m_listener.Start();
            Received = Task.Run(() =>
            {
                using (var client = m_listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    // A stalled sender makes Read throw after 20 seconds, which faults the
                    // Received task instead of blocking it forever.
                    stream.ReadTimeout = 20000;
                    var json = new StringBuilder();
                    var buffer = new byte[65536];
                    SimpleJSONEmail email = null;
                    // JSON may arrive split across reads, so chunks are appended and the whole
                    // text is parsed again after each one.
                    while (email == null)
                    {
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n == 0) return (null, null);
                        json.Append(Encoding.UTF8.GetString(buffer, 0, n));
                        // An ArgumentException from DeserializeJSON is taken to mean the JSON is
                        // still incomplete, and the loop reads more.
                        try { email = json.ToString().DeserializeJSON<SimpleJSONEmail>(); } catch (ArgumentException) { }
                    }
                    // The first answer is what the sender waits for before it sends attachments;
                    // the error-path test passes a text other than "Received" here.
                    stream.Write(Encoding.UTF8.GetBytes(firstAnswer), 0, firstAnswer.Length);
                    // Attachments follow the JSON as raw bytes with no separator; their total size
                    // is the sum of the per-file lengths the JSON announced.
                    var attachments = new byte[email.AttachmentLength.Sum()];
                    // Reads until the announced total is filled or the peer closes; a short stream
                    // leaves the rest of the array zero.
                    for (int read = 0, n; read < attachments.Length; read += n)
                        if ((n = stream.Read(attachments, read, attachments.Length - read)) == 0) break;
                    stream.Write(Encoding.UTF8.GetBytes("Sent"), 0, 4);
                    return (email, attachments);
                }
            });
        }

        /// <summary>
        /// Stopping the listener ends its accept; it does not wait for the Received task.
        /// </summary>
        public void Dispose() => m_listener.Stop();
    }

    public class NetworkTests
    {
        [Fact]
        public void SimpleMail_DeliversMessageWithAttachment()
        {
            var file = Servers.Temp("notes.txt", "attached text");
            var subject = "Mail " + Guid.NewGuid();
            var options = new SimpleMailOptions { Attachments = new[] { file } };

            Assert.Equal(CommonErrorCodes.Success, SimpleMail.SendMessage(Servers.SmtpHost, Servers.SmtpPort,
                new SimpleMailAddress("support@example.com"), new SimpleMailAddress("user@example.com", "User"), subject, "Body text", options));

            // The random subject makes this the only stored message that Mail can match.
            var mail = Servers.Mail(subject);
            Assert.Contains("To: support@example.com", mail);
            Assert.Contains("Body text", mail);
            Assert.Contains("notes.txt", mail);
            // The attachment must appear Base64-encoded in the raw message, so the test compares
            // against its own encoding of the same UTF-8 text.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attached text")), mail);
        }

        [Fact]
        public void SimpleFTP_MakesDirectoryUploadsListsSizesDatesDownloadsDeletes()
        {
            var ftp = new SimpleFTP(Servers.Ftp, Servers.FtpUser, Servers.FtpPassword);
            // A Guid-named folder keeps repeated or parallel runs from meeting each other's files
            // on the FTP server.
            var folder = new Uri(Servers.Ftp, "t" + Guid.NewGuid().ToString("N"));
            var local = Servers.Temp("report.txt", "FTP payload");
            var remote = new Uri(folder + "/report.txt");

            Assert.Equal(CommonErrorCodes.Success, ftp.CreateDirectory(folder));
            Assert.Equal(CommonErrorCodes.Success, ftp.Upload(folder, new[] { local }));
            Assert.Equal(CommonErrorCodes.Success, ftp.DirectoryListSimple(folder, out var names));
            Assert.Contains(names, n => n.EndsWith("report.txt"));
            Assert.Equal(CommonErrorCodes.Success, ftp.DirectoryListDetailed(folder, out var details));
            // "FTP payload" is 11 bytes, so the detailed listing line for the file must show that
            // size.
            Assert.Contains(details, d => d.Contains("11") && d.EndsWith("report.txt"));
            Assert.Equal(CommonErrorCodes.Success, ftp.GetFileSize(remote, out var size));
            Assert.Contains("11", size);
            Assert.Equal(CommonErrorCodes.Success, ftp.GetFileCreatedDateTime(remote, out var date));
            // Only the current UTC year is checked, which tolerates differing date formats and
            // time zones on the server.
            Assert.Contains(DateTime.UtcNow.Year.ToString(), date);
            var copy = local + ".copy";
            Assert.Equal(CommonErrorCodes.Success, ftp.Download(remote, copy));
            Assert.Equal("FTP payload", File.ReadAllText(copy));
            Assert.Equal(CommonErrorCodes.Success, ftp.Delete(remote));
            // The status is not checked here; only the listing after the delete matters, and it
            // must contain no names.
            ftp.DirectoryListSimple(folder, out names);
            Assert.Empty(names);
        }

        [Fact]
        public void UriAppend_KeepsSchemeAndHost()
        {
            Assert.Equal(new Uri(Servers.Ftp, "reports/sys/log.zip"), new Uri(Servers.Ftp, "reports/").Append("sys", "/log.zip"));
        }

        [Fact]
        public async Task SimpleJSON_SendsJsonThenAttachment()
        {
            var file = Servers.Temp("log.txt", "attachment bytes");
            using (var receiver = new JsonReceiver())
            {
                // The host and port passed here are not connected to directly; the test expects
                // them to travel inside the JSON, checked through Ip and Port below.
                Assert.Equal(CommonErrorCodes.Success, SimpleJSON.SendJSON("mailer.example", 25, new SimpleMailAddress("support@example.com"),
                    new SimpleMailAddress("user@example.com"), "Subject", "Body", new SimpleMailOptions { Attachments = new[] { file } }));

                // Waiting on WhenAny with a 20-second delay makes a receiver that never gets data
                // fail the test instead of hanging it.
                Assert.Same(receiver.Received, await Task.WhenAny(receiver.Received, Task.Delay(20000)));
                var (email, attachments) = await receiver.Received;
                Assert.Equal(new[] { "support@example.com" }, email.ToAddress);
                Assert.Equal(("user@example.com", "Subject", "Body", "mailer.example", 25), (email.FromAddress, email.Subject, email.Body, email.Ip, email.Port));
                // "attachment bytes" is 16 ASCII characters, so one attachment of 16 bytes must be
                // announced.
                Assert.Equal(new[] { 16 }, email.AttachmentLength);
                Assert.Equal("attachment bytes", Encoding.UTF8.GetString(attachments));
            }
        }

        [Fact]
        public void SimpleJSON_ServerErrorIsAFailure()
        {
            // The receiver answers the JSON with an error text instead of "Received", and SendJSON
            // must report that as OperationFailed.
            using (var receiver = new JsonReceiver("Error: rejected"))
                Assert.Equal(CommonErrorCodes.OperationFailed, SimpleJSON.SendJSON("mailer.example", 25, new SimpleMailAddress("support@example.com"),
                    new SimpleMailAddress("user@example.com"), "Subject", "Body"));
        }

        [Fact]
        public void SimplePackage_AddsReadsAndRemovesParts()
        {
            var file = Servers.Temp("notes.txt", "from a file");
            // The zip lives next to the temporary file, so it is unique to this run.
            var zip = Path.Combine(Path.GetDirectoryName(file), "package.zip");
            var inMemory = new Uri("/data/values.bin", UriKind.Relative);

            // Adding by file Uri names the part after the file, which is why "/notes.txt" is
            // looked up below.
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.AddFile(zip, new Uri(file)));
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.AddFile(zip, inMemory, new MemoryStream(new byte[] { 1, 2, 3 })));
            Assert.True(SimplePackage.HasPart(zip, new Uri("/notes.txt", UriKind.Relative)));
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.GetFile(zip, new Uri("/notes.txt", UriKind.Relative), out var notes));
            Assert.Equal("from a file", new StreamReader(notes).ReadToEnd());
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.GetFile(zip, inMemory, out var values));
            Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)values).ToArray());
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.RemoveFile(zip, inMemory));
            Assert.False(SimplePackage.HasPart(zip, inMemory));
            // After removal, reading the part must report it as not found rather than returning an
            // empty stream.
            Assert.Equal(CommonErrorCodes.Process_ResourceNotFound, SimplePackage.GetFile(zip, inMemory, out _));
        }

        [Fact]
        public void SimplePackage_AShorterFileReplacesAPartWhole()
        {
            // Temp is called only to get a fresh directory; the empty text file in it is not used.
            var zip = Path.Combine(Path.GetDirectoryName(Servers.Temp("replaced.txt", "")), "replaced.zip");
            var part = new Uri("/values.bin", UriKind.Relative);
            // A 32-byte part is written first so that the 8-byte rewrite could leave 24 stale zero
            // bytes behind if it did not replace the part whole.
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.AddFile(zip, part, new MemoryStream(new byte[32])));
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.AddFile(zip, part, new MemoryStream(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })));
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.GetFile(zip, part, out var values));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, ((MemoryStream)values).ToArray());
        }
    }
}
