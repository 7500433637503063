using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CommonToolLibrary.NetworkFileCommunication;
using CommonToolLibrary.SystemScreenShot;
using CommonToolLibrary.Properties;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    /// <summary>
    /// An object responsible for processing any items relating to exiting the application.
    /// </summary>
    public static class GlobalExceptionHandler
    {
        /// <summary>
        /// Event which can be hooked up in order to all information to be generated
        /// </summary>
        public static event GlobalExceptionDetected ExceptionDetected;
        /// <summary>
        /// Delegate represesnting the method to call when an exception is detected.
        /// </summary>
        public delegate void GlobalExceptionDetected(object sender, GlobalExceptionHandlerEventArgs e);

        private static Collection<ICredentials> m_recipients = new Collection<ICredentials>();
        /// <summary>
        /// Email Addresses to send the Error Log Package to.
        /// </summary>
        public static Collection<ICredentials> Recipients
        {
            get { return m_recipients; }
            set { m_recipients = value; }
        }

        private static DisplayType m_display = DisplayType.WinForms;

        private static IncludeOutputTypes m_outputType = IncludeOutputTypes.All;
        public static IncludeOutputTypes OutputTypes
        {
            get { return m_outputType; }
            set { m_outputType = value; }
        }

        /// <summary>
        /// Attaches the current operating AppDomain to the Global Exception Handler.
        /// </summary>
        public static void Attach(DisplayType display)
        {
            m_display = display;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Application.ThreadException += OnThreadException;
        }

        /// <summary>
        /// Detaches the current operating AppDomain from the Global Exception Handler.
        /// </summary>
        public static void Detach()
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            Application.ThreadException -= OnThreadException;
        }

        /// <summary>
        /// Attaches the given AppDomain to the Global Exception Handler.
        /// </summary>
        /// <param name="additionalDomain">The domain to register to be monitored.</param>
        public static void AttachDomain(AppDomain additionalDomain)
        {
            additionalDomain.UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// Detaches the given AppDomain from the Global Exception Handler.
        /// </summary>
        /// <param name="additionalDomain">The domain to deregister from the Global Exception Handler.</param>
        public static void DetachDomain(AppDomain additionalDomain)
        {
            additionalDomain.UnhandledException -= OnUnhandledException;
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs args)
        {
            CreateErrorMessage(args.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            CreateErrorMessage((System.Exception)args.ExceptionObject);
        }

        private static void CreateErrorMessage(Exception e)
        {
            var curTime = DateTime.UtcNow;

            string errorLog = string.Empty;

            var packageFileName = string.Format("./ErrorLog_{0}.elp", curTime.ToString("yyyy-MM-dd-HH-mm-ss"));

            if (m_outputType.HasFlag(IncludeOutputTypes.SnapShot))
            {
                IncludeSnapShot(packageFileName);
            }

            if (m_outputType.HasFlag(IncludeOutputTypes.DeveloperTraceLogs))
            {
                errorLog = IncludeDeveloperLogs(packageFileName, e, curTime);
            }

            if (m_outputType.HasFlag(IncludeOutputTypes.CustomerFeedback))
            {
                IncludeUserInformation(packageFileName, curTime, errorLog);
            }

            if (m_outputType != IncludeOutputTypes.None)
            {
                SendGatheredData(packageFileName);
            }

			Process.GetCurrentProcess().Kill();
        }

        private static void IncludeSnapShot(string zipFileName)
        {
            // SnapShot
            using (Bitmap screenshot = SimpleScreenshot.TakeScreenshot())
            {
                //Save image
                using (MemoryStream screenShot = new MemoryStream())
                {
                    screenshot.Save(screenShot, ImageFormat.Jpeg);
                    screenShot.Seek(0, SeekOrigin.Begin);
                    SimplePackage.AddFile(zipFileName, new Uri("/ErrorImage.jpg", UriKind.Relative), screenShot);
                }
            }
        }

        private static string IncludeDeveloperLogs(string zipFileName, Exception e, DateTime errorOccurredDate)
        {
            //Developer
            List<string> info = new List<string>();
            List<string> logs = new List<string>();

            if (ExceptionDetected != null)
            {
                foreach (var handler in ExceptionDetected.GetInvocationList())
                {
                    var exEvent = handler as GlobalExceptionDetected;

					if(exEvent == null)
						continue;

                    GlobalExceptionHandlerEventArgs args = new GlobalExceptionHandlerEventArgs(e);
                    exEvent(null, args);
                    info.Add(args.AdditionalInfomation);

                    logs.AddRange(args.AdditionalLogs);
                }
            }

            var errorLog = CreateErrorLog(e, info);
            using (MemoryStream errorMemStream = new MemoryStream(Encoding.Unicode.GetBytes(errorLog)))
            {
                SimplePackage.AddFile(zipFileName,
                    new Uri(@"/Application_" + errorOccurredDate.ToString("yyyy-MM-dd-HH-mm-ss") + @".log", UriKind.Relative),
                    errorMemStream);
            }

            foreach (var file in logs)
            {
                if (File.Exists(file))
                {
                    using (FileStream logFileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        SimplePackage.AddFile(zipFileName, new Uri(@"/" + Path.GetFileName(file), UriKind.RelativeOrAbsolute), logFileStream);
                    }
                }
            }

            return errorLog;
        }

        private static void IncludeUserInformation(string zipFileName, DateTime errorOccurredDate, string errorLog)
        {
            StringBuilder userInfo = new StringBuilder();
            userInfo.Append("Time-stamp (UTC): ").AppendLine(errorOccurredDate.ToString());
            userInfo.AppendLine("User provided info: ");

            switch (m_display)
            {
                case DisplayType.WinForms:
                    ExceptionFormAdv formsInput = new ExceptionFormAdv(errorLog);
                    if (formsInput.ShowDialog() == DialogResult.OK)
                    {
                        userInfo.Append("User provided Email: ").AppendLine(formsInput.AdditionalEmail);
                        userInfo.Append("User provided info: ").AppendLine(formsInput.AdditionalInfo);
                    }
                    break;
#if WPF
                case DisplayType.WPF:
                    ExceptionFormWPF wpfInput = new ExceptionFormWPF(errorLog);
                    if (wpfInput.ShowDialog() == true)
                    {
                        userInfo.Append("User provided Email: ").AppendLine(wpfInput.AdditionalEmail);
                        userInfo.Append("User provided info: ").AppendLine(wpfInput.AdditionalInfo);
                    }
                    break;
#endif
            }

            using (MemoryStream userInfoError = new MemoryStream(Encoding.Unicode.GetBytes(userInfo.ToString())))
            {
                SimplePackage.AddFile(zipFileName,
                    new Uri(@"/UserProvided.log", UriKind.Relative),
                    userInfoError);
            }
        }

        private static void SendGatheredData(string zipFileName)
        {
            foreach (var recipient in m_recipients)
            {
                recipient.Execute(new[] { zipFileName });
            }
        }

        private static string CreateErrorLog(Exception e, List<string> additionalInformation)
        {
            int indent = 4;

            var errorString = Resources.TemplateErrorLog
                .Replace("$UserName", AppSettings.UserName.Indent(indent))
                .Replace("$UserDomain", AppSettings.UserDomainName.Indent(indent))
                .Replace("$MachineName", AppSettings.MachineName.Indent(indent))
                .Replace("$OSVersion", AppSettings.AppOSVersion.Indent(indent))
                .Replace("$ProgramName", e.Source.Indent(indent))
                .Replace("$Source", e.Source.Indent(indent))
                .Replace("$Message", e.Message.Indent(indent))
                .Replace("$TargetSite", e.TargetSite.Name.Indent(indent))
                .Replace("$StackTrace", e.StackTrace.Indent(indent))
                .Replace("$Product", AppSettings.AppProduct.Indent(indent))
                .Replace("$Title", AppSettings.AppTitle.Indent(indent))
                .Replace("$Description", AppSettings.AppDescription.Indent(indent))
                .Replace("$Copyright", AppSettings.AppCopyright.Indent(indent))
                .Replace("$Company", AppSettings.AppCompany.Indent(indent))
                .Replace("$BuildDate", AppSettings.AppBuildDate.Indent(indent))
                .Replace("$Version", AppSettings.AppVersion.Indent(indent))
                .Replace("$ApplicationBase", AppSettings.AppBase.Indent(indent));


            var loadedAssemblies = string.Join(string.Empty, AppDomain.CurrentDomain.GetAssemblies().Select(a => "\t" + a.ToString() + Environment.NewLine));

            errorString = errorString.Replace("$LoadedAssemblies", loadedAssemblies);

            var currentProcess = Process.GetCurrentProcess();

            errorString = errorString
                .Replace("$TotalMemUsage", currentProcess.WorkingSet64.ToFileSize().Indent(indent))
                .Replace("$PeakMemUsage", currentProcess.PeakWorkingSet64.ToFileSize().Indent(indent))
                .Replace("$PeakVirtualMemUsage", currentProcess.PeakVirtualMemorySize64.ToFileSize().Indent(indent))
                .Replace("$ThreadPriority", currentProcess.PriorityClass.ToString().Indent(indent))
                .Replace("$ProcessorTime", currentProcess.TotalProcessorTime.ToString().Indent(indent))
                .Replace("$AdditionalInfo",
                    string.Join(Environment.NewLine, additionalInformation)
                );

            return errorString;
        }
    }
}
