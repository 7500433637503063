// A program that has set up the global exception handler, for tests/ExceptionHandlerTests.cs: it
// sends the report by e-mail, FTP and JSON to the servers on this machine (see the README), fills
// the handler's dialog and presses Send, and fails on its UI thread. Its argument names the system.
using System;
using System.Linq;
using System.Windows.Forms;
using CommonToolLibrary;
using CommonToolLibrary.GlobalExceptionHandler;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var ftp = new Uri("ftp://127.0.0.1:2121/");
        GlobalExceptionHandler.Recipients.Add(new EmailCredentials("support@example.com", args[0], "customer@example.com", "127.0.0.1", 2525));
        GlobalExceptionHandler.Recipients.Add(new FTPCredentials("tester", "secret", ftp, ftp, args[0], "customer@example.com"));
        GlobalExceptionHandler.Recipients.Add(new JSONCredentials("support@example.com", args[0], "customer@example.com", "mailer.example", 25));
        GlobalExceptionHandler.Attach(DisplayType.WinForms);

        var window = new Form();
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "ExceptionFormAdv");
            if (dialog == null)
                return;
            dialog.Controls["EmailTextBox"].Text = "user@example.com";
            dialog.Controls["InfoTextBox"].Text = "Pressed Start";
            ((Button)dialog.Controls["SendButton"]).PerformClick();
        };
        window.Paint += (s, e) => { if (timer.Enabled) return; timer.Start(); throw new InvalidOperationException("Start failed"); };
        Application.Run(window);
    }
}
