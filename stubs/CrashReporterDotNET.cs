// Replaces the CrashReporter.NET library (CrashReporterDotNET.ReportCrash), which NuGet does not
// serve here. A small stand-in written from this program's one caller (Program.SendCrashReport):
// builds a report of the exception (with a screenshot when asked) and mails it over SMTP.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace CrashReporterDotNET
{
    public class ReportCrash
    {
        public CultureInfo CurrentCulture { get; set; } = CultureInfo.CurrentCulture;
        // Kept for the caller; reports only go by mail here.
        public bool AnalyzeWithDoctorDump { get; set; }
        public string SmtpHost { get; set; }
        public int Port { get; set; } = 25;
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool EnableSSL { get; set; }
        public string FromEmail { get; set; }
        public string ToEmail { get; set; }
        public bool CaptureScreen { get; set; }
        public string DeveloperMessage { get; set; }

        // Never throws: a report that cannot be built or sent is dropped.
        public void Send(Exception exception)
        {
            // Unlike CrashReporter.NET, which opens a crash report window for the user to send
            // from unless Silent is set, this stub mails the report at once without asking.
            try
            {
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var name = assembly.GetName();

                using (var message = new MailMessage(FromEmail, ToEmail))
                {
                    message.Subject = name.Name + " " + name.Version + " crash report: "
                        + (exception?.GetType().Name ?? "Exception") + ": " + FirstLine(exception?.Message);
                    message.Body = BuildBody(name, exception);
                    message.BodyEncoding = new UTF8Encoding(false);

                    if (CaptureScreen)
                    {
                        var png = Screenshot();
                        if (png != null)
                            message.Attachments.Add(new Attachment(png, "Screenshot.png", "image/png"));
                    }

                    using (var client = new SmtpClient(SmtpHost, Port))
                    {
                        client.EnableSsl = EnableSSL;
                        if (!string.IsNullOrEmpty(UserName))
                            client.Credentials = new NetworkCredential(UserName, Password);
                        client.Send(message);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private string BuildBody(AssemblyName name, Exception exception)
        {
            var culture = CurrentCulture ?? CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("Application: " + name.Name + " " + name.Version);
            sb.AppendLine("Time: " + DateTime.Now.ToString("F", culture));
            sb.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
            sb.AppendLine("CLR: " + Environment.Version);
            sb.AppendLine();
            sb.AppendLine("Developer message: " + DeveloperMessage);
            sb.AppendLine();
            sb.AppendLine("Exception:");
            sb.AppendLine(exception?.ToString() ?? "(none)");
            return sb.ToString();
        }

        // PNG of the primary screen, or null when it cannot be taken.
        private static MemoryStream Screenshot()
        {
            try
            {
                var bounds = Screen.PrimaryScreen.Bounds;
                using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }
                    var stream = new MemoryStream();
                    bitmap.Save(stream, ImageFormat.Png);
                    stream.Position = 0;
                    return stream;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var end = text.IndexOfAny(new[] { '\r', '\n' });
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
