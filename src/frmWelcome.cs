/*
 * Runs the start-up sequence once the window is shown. It reads four TALLY settings, using the
 * current Globals values as defaults, then opens the local database and registers the machine.
 * Registration is skipped when the database fails. Any failure is logged, shown to the user, and
 * ends the application. On success this window hides and a new frmMain is shown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// The start window: loads the settings, opens the local database, registers this desktop
    /// with the cloud and hands over to the main window. A failed registration ends the program.
    /// </summary>
    public partial class frmWelcome : Form
    {
        private Label lblStarting;

        public frmWelcome()
        {
            InitializeComponent();
            // The Run key starts the program as "<exe>" AUTO: then only the tray icon shows.
            Globals.isAutoStart = Environment.GetCommandLineArgs().Skip(1).Any(a => a.Equals("AUTO", StringComparison.OrdinalIgnoreCase));
            if (Globals.isAutoStart)
            {
                // Zero opacity and no taskbar entry keep the start window invisible while Shown
                // still fires and runs the start-up.
                this.Opacity = 0;
                this.ShowInTaskbar = false;
            }
        }

        private void InitializeComponent()
        {
            this.lblStarting = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(this.Font.FontFamily, 14F, FontStyle.Bold), Text = "Starting..." };
            this.Controls.Add(this.lblStarting);
            this.MakeDialog("BrariVia", 360, 140);
            this.ControlBox = false;
            this.Shown += frmWelcome_Shown;
        }

        private async void frmWelcome_Shown(object sender, EventArgs e)
        {
            // A stored setting comes back as text, and a missing one as the Globals default.
            // Convert accepts both, but the stored text must be readable as a number for
            // SyncMinutes and as True or False for AutoSync.
            Globals.TallyHost = Convert.ToString(Globals.settings.GetValue("TALLY", "TallyHost", Globals.TallyHost));
            Globals.TallyPort = Convert.ToString(Globals.settings.GetValue("TALLY", "TallyPort", Globals.TallyPort));
            Globals.syncMinutes = Convert.ToInt32(Globals.settings.GetValue("TALLY", "SyncMinutes", Globals.syncMinutes));
            Globals.autosync = Convert.ToBoolean(Globals.settings.GetValue("TALLY", "AutoSync", Globals.autosync));

            string problem;
            if (!Globals.db.OpenDatabase())
            {
                problem = "The local database could not be opened.";
            }
            else
            {
                lblStarting.Text = "Registering this computer...";
                problem = await Register();
            }
            if (problem != null)
            {
                Globals.writeLog("frmWelcome", problem);
                MessageBox.Show(problem + "\nBrariVia will now close.", "BrariVia could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            // This window is hidden, not closed, and frmMain is opened as a separate form.
            this.Hide();
            new frmMain().Show();
        }

        /// <summary>
        /// Registers through Globals.getWMInfo and keeps the machine id it answers in Globals.mId.
        /// Returns null on success, else the reason it failed.
        /// </summary>
        private static async Task<string> Register()
        {
            string status, message;
            long? machineId;
            try
            {
                string reply = await Globals.getWMInfo();
                // A null, empty or whitespace reply is reported before any parsing.
                if (string.IsNullOrWhiteSpace(reply))
                {
                    return "The BrariVia server did not answer. Please check the internet connection.";
                }
                JObject json = JObject.Parse(reply);
                status = (string)json["status"];
                message = (string)json["message"];
                // The token is read from the data.machineId path. If any part of that path is
                // missing, the result is null, which the check below reports. A value that cannot
                // be cast to a number throws, and the general catch reports that.
                machineId = (long?)json.SelectToken("data.machineId");
            }
            catch (JsonReaderException ex)
            {
                Globals.writeLog("frmWelcome", ex.ToString());
                return "The BrariVia server sent a reply that could not be read.";
            }
            catch (Exception ex)
            {
                Globals.writeLog("frmWelcome", ex.ToString());
                return "This computer could not be registered: " + ex.Message;
            }
            // The status must be exactly "SUCCESS", with case counting.
            if (status != "SUCCESS")
            {
                // The server's message is used when there is one. Without it the text names the
                // status. For example, no message and no status gives "...register this computer:
                // status missing."
                return "The BrariVia server refused to register this computer: " + (message ?? "status " + (status ?? "missing")) + ".";
            }
            if (machineId == null)
            {
                return "The BrariVia server did not give this computer a machine id.";
            }
            // Globals.mId changes only after the status and the id have both been checked.
            Globals.mId = machineId.Value;
            return null;
        }
    }
}
