/*
 * Startup entry point and crash-report sender. When no debugger is attached, it routes unhandled
 * exceptions to SendCrashReport. It stops if another process with the same executable name is
 * running. It then picks the API server, protocol and basic-auth value from Globals.env, lets
 * App.config override the server address, and runs the welcome form. SendCrashReport fills a
 * ReportCrash from Globals and App.config SMTP settings and mails the exception.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using CrashReporterDotNET;
using System.Globalization;
using AutoUpdaterDotNET;
using System.Net.Http;
using System.Security.Cryptography;

namespace BrariVia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Handlers are installed only without a debugger, so that during debugging exceptions
            // still break into the debugger.
            if (!Debugger.IsAttached)
            {
                // Exceptions on any thread end up here; after the report is sent, Exit(0) ends the
                // process.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    SendCrashReport((Exception)args.ExceptionObject);
                    Environment.Exit(0);
                };
                // UI-thread exceptions are reported but do not exit, so the application keeps
                // running after the report.
                Application.ThreadException += (sender, args) => { SendCrashReport(args.Exception); };
            }
            // The name is the entry executable's file name without extension, and the count
            // includes this process itself, so more than one means another copy is running.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length > 1)
            {
                System.Windows.Forms.MessageBox.Show("An instance of the application is already running, Please check in your taskbar or system tray."
                    , "BrariVia Already Running"
                    , MessageBoxButtons.OK
                    , MessageBoxIcon.Information);
                Application.Exit();
                // Application.Exit returns to Main because no message loop is running yet, so Kill
                // is what stops startup before the welcome form.
                Process.GetCurrentProcess().Kill();
            }
            // Any other env value leaves the server, protocol and basic auth untouched; only the
            // App.config override below still applies.
            if (Globals.env.Equals("production"))
            {
                Globals.ApiServerUrl = "https://apiv2.service.example/";
                Globals.sProtocol = "HTTPS";
                Globals.basicAuth = System.Configuration.ConfigurationManager.AppSettings["BasicAuth"];
            }
            else if (Globals.env.Equals("development"))
            {
                Globals.ApiServerUrl = "https://api3.service.example/";
                Globals.sProtocol = "HTTPS";
                Globals.basicAuth = System.Configuration.ConfigurationManager.AppSettings["BasicAuth"];
            }
            // The API server address in App.config takes the place of the one the env block names.
            Globals.ApiServerUrl = System.Configuration.ConfigurationManager.AppSettings["ApiServerUrl"] ?? Globals.ApiServerUrl;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the welcome form's message loop ends.
            Application.Run(new frmWelcome());
        }

        /// <summary>
        /// The developer message is always prefixed with Globals.mId and " : ", even when
        /// developerMessage is empty.
        /// </summary>
        public static void SendCrashReport(Exception exception, string developerMessage = "")
        {
            var rc = new ReportCrash
            {
                CurrentCulture = new CultureInfo("en-US"),
                AnalyzeWithDoctorDump = false,
                SmtpHost = Globals.smtpHost,
                Port = Globals.smtpPort,
                UserName = System.Configuration.ConfigurationManager.AppSettings["SmtpUserName"],
                Password = System.Configuration.ConfigurationManager.AppSettings["SmtpPassword"],
                EnableSSL = true,
                FromEmail = "noreply@service.example",
                CaptureScreen = true,
                DeveloperMessage = Globals.mId + " : " + developerMessage,
                ToEmail = "project@service.example"
            };

            rc.Send(exception);
        }
    }
}
