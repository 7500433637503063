/*
 * Starts ExceptionChild.exe under mono, waits for it to exit, then checks the report package it
 * leaves in its working directory and the copies delivered by mail, FTP and JSON. A per-run id,
 * passed as the child's argument, names the FTP directory and appears in the mail and JSON body,
 * so results are not confused with other runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommonToolLibrary;
using CommonToolLibrary.NetworkFileCommunication;
using Xunit;

namespace Tests
{
    public class GlobalExceptionHandlerTests
    {
        static string Part(string zip, string name)
        {
            Assert.Equal(CommonErrorCodes.Success, SimplePackage.GetFile(zip, new Uri(name, UriKind.Relative), out var part));
            // Package parts are read as UTF-16 text.
            return new StreamReader(part, Encoding.Unicode).ReadToEnd();
        }

        /// <summary>
        /// Removes every occurrence and divides the length lost by the length of part: "abab" with
        /// "ab" gives (4 - 0) / 2 = 2.
        /// </summary>
        static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        /// <summary>
        /// tests/ExceptionChild fails on its UI thread; the handler gathers the screenshot, the error log
        /// and what the child types into the dialog, zips them, sends the zip by e-mail, FTP and JSON,
        /// and ends the child.
        /// </summary>
        [Fact]
        public async Task UnhandledException_ReportSentThroughEveryCredential_ThenProcessEnds()
        {
            var id = "sys" + Guid.NewGuid().ToString("N");
            var ftp = new SimpleFTP(Servers.Ftp, Servers.FtpUser, Servers.FtpPassword);
            // The upload directory must exist before the child sends its report.
            Assert.Equal(CommonErrorCodes.Success, ftp.CreateDirectory(new Uri(Servers.Ftp, id)));
            var dir = Path.GetDirectoryName(Servers.Temp("start", ""));
            var output = new StringBuilder();

            using (var receiver = new JsonReceiver())
            using (var child = new Process())
            {
                child.StartInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExceptionChild.exe")}\" {id}")
                    { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // Output events arrive on other threads, so appends to the StringBuilder are
                // locked.
                child.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                child.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                child.Start();
                child.BeginOutputReadLine();
                child.BeginErrorReadLine();
                // A child still running after 60 s is killed, and the next assert fails with its
                // captured output.
                if (!child.WaitForExit(60000))
                    child.Kill();
                Assert.True(child.HasExited && Directory.GetFiles(dir, "ErrorLog_*.elp").Length == 1, output.ToString());

                var zip = Directory.GetFiles(dir, "ErrorLog_*.elp").Single();
                var name = Path.GetFileName(zip);
                // "ErrorLog_" is 9 characters; the next 19 are the timestamp that also names the
                // log part.
                var time = name.Substring(9, 19);
                var bytes = File.ReadAllBytes(zip);

                Assert.True(SimplePackage.HasPart(zip, new Uri("/ErrorImage.jpg", UriKind.Relative)));
                var log = Part(zip, "/Application_" + time + ".log");
                Assert.Contains("Start failed", log);
                Assert.DoesNotContain("<?xml", log); // plain text sections hold the stack trace as it is
                Assert.Matches(@"StackTrace:\s+at .*<Main>b__", log);
                Assert.Contains(Environment.UserName, log);
                var user = Part(zip, "/UserProvided.log");
                // The dialog text must appear exactly once.
                Assert.Equal(1, Count(user, "user@example.com"));
                Assert.Equal(1, Count(user, "Pressed Start"));

                var mail = Servers.Mail("Issue reported by: " + id);
                Assert.Contains("Subject: Tech Support", mail);
                Assert.Contains(name, mail);

                Assert.Equal(CommonErrorCodes.Success, ftp.GetFileSize(new Uri(Servers.Ftp, id + "/" + name), out var size));
                Assert.Equal(bytes.Length.ToString(), size);

                // WhenAny returns whichever task finishes first, so the JSON report must arrive
                // within 10 s before it is awaited.
                Assert.Same(receiver.Received, await Task.WhenAny(receiver.Received, Task.Delay(10000)));
                var (email, attachments) = await receiver.Received;
                Assert.Equal("Issue reported by: " + id, email.Body);
                // The attached bytes must equal the package on disk.
                Assert.Equal(bytes, attachments);
            }
        }
    }
}
