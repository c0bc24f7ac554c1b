/*
 * Drives the program end to end through its own forms, one test per user-visible job: registration
 * at start, status indicators, the company tree, first and delta syncs, the auto-sync timer, saved
 * settings, the pairing QR code, phone users and entries, clearing data, features, backup and the
 * tray. Each test clicks buttons or invokes protected event handlers through App.CallPrivate. It
 * then checks the forms, the local database, the cloud's databases, the Tally voucher list and the
 * registry. A modal dialog is answered by a handler registered with app.Answer or
 * app.AnswerMessageBox before the action that opens it is posted. Shared state that a test changes
 * is put back in finally blocks, because every test runs against the same App.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace BrariVia.Tests
{
    /// <summary>One test for each job of the program, each through the program as a user runs it.</summary>
    [Collection("App")]
    public class JobTests
    {
        /// <summary>
        /// The one App instance shared by every test in the "App" collection; what a test leaves
        /// behind is seen by the next one, so xUnit runs these tests one at a time.
        /// </summary>
        private readonly App app;

        public JobTests(App app)
        {
            this.app = app;
            // xUnit builds a new JobTests for every test, so Ready is called before each one.
            app.Ready();
        }

        [Fact]
        public void StartRegistersWithTheCloudAndOpensTheMainWindow()
        {
            // Single fails if start registered no machine row or more than one; that row must
            // carry the id and key now held in Globals.
            var machine = app.CloudDb("select id, enc_key, version from machines").Rows.Cast<DataRow>().Single();
            Assert.Equal(Convert.ToInt64(machine["id"]), Globals.mId);
            Assert.Equal(Globals.enckey, machine["enc_key"]);
            Assert.Equal("2.3.0.0", machine["version"]);
            Assert.False(Globals.isAutoStart);
            Assert.False(app.Ui(() => app.Welcome.Visible));
            Assert.True(app.Ui(() => app.Main.Visible));
        }

        [Fact]
        public void StatusShowsVersionMemoryAndFollowsTally()
        {
            Assert.Equal("BrariVia Version : " + typeof(frmMain).Assembly.GetName().Version, app.Ui(() => app.Main.Text));
            // Memory and CPU vary from run to run, so only the label format is checked: digits and
            // then a unit.
            Assert.Matches(@"^\d+ MB$", app.Text("lblAvlRam"));
            Assert.Matches(@"^\d+ %$", app.Text("lblCpu"));
            Assert.Equal("Internet Connected", Tooltip("pboxInternetStatus"));
            // Stopping app.Tally must flip the status picture; the finally restarts it even when
            // the wait fails, so later tests find it running.
            try
            {
                app.Tally.Stop();
                // TallyTag reads the Tag stored on the picture's current image and is polled until
                // it changes or the limit passes.
                Assert.True(App.WaitFor(() => TallyTag() == "DISCONNECTED", 15), "the Tally picture stayed " + TallyTag());
                Assert.Equal("Tally Not Connected", Tooltip("pboxTallyStatus"));
            }
            finally
            {
                app.Tally.Start();
            }
            Assert.True(App.WaitFor(() => TallyTag() == "CONNECTED", 15), "the Tally picture stayed " + TallyTag());
            Assert.Equal("Tally Connected", Tooltip("pboxTallyStatus"));
        }

        /// <summary>
        /// A picture with no image yields null, which matches neither CONNECTED nor DISCONNECTED.
        /// </summary>
        private string TallyTag() => app.Ui(() => app.Get<PictureBox>("pboxTallyStatus").Image?.Tag as string);

        /// <summary>
        /// Hover is raised first so that whatever the form does on hover runs before toolTip1 is
        /// read for that control.
        /// </summary>
        private string Tooltip(string picture) => app.Ui(() =>
        {
            App.CallPrivate(app.Get<Control>(picture), "OnMouseHover", EventArgs.Empty);
            return app.Get<ToolTip>("toolTip1").GetToolTip(app.Get<Control>(picture));
        });

        [Fact]
        public void CompanyTreeListsTheYearsAndKeepsAnUntickedYear()
        {
            app.Click("btnRefresh");
            // Each company node renders as its text, its Tag (the company guid) and its year nodes
            // joined by spaces, in tree order.
            Assert.Equal(new[] { "Brari Traders " + App.CompanyGuid + ": 2023-2024 2024-2025", "Nilgiri Tea Estates " + App.SecondGuid + ": 2024-2025 2025-2026" },
                app.Ui(() => app.Get<TreeView>("tvCompany").Nodes.Cast<TreeNode>().Select(c => c.Text + " " + c.Tag + ": " + string.Join(" ", c.Nodes.Cast<TreeNode>().Select(n => n.Text))).ToArray()));
            try
            {
                Tick("2023-2024", false);
                // Unticking is written to company_finyear.selected at once; the refresh then
                // rebuilds the tree from that column, so the first year comes back unticked.
                Assert.False(Convert.ToBoolean(App.Local("select selected from company_finyear where name='2023-2024'").Rows[0][0]));
                app.Click("btnRefresh");
                Assert.Equal(new[] { false, true }, Years().Select(n => n.Checked).ToArray());
            }
            finally
            {
                // The year is ticked again even on failure, so later syncs still cover it.
                Tick("2023-2024", true);
            }
            Assert.Equal(new[] { true, true }, Years().Select(n => n.Checked).ToArray());

            // An unticked company keeps its years unticked and stays out of the sync.
            try
            {
                // With no year given, Tick acts on the company node itself, here the second
                // company.
                Tick(null, false, 1);
                app.Click("btnRefresh");
                Assert.False(app.Ui(() => app.Get<TreeView>("tvCompany").Nodes[1].Checked));
                Assert.Equal(new[] { false, false }, Years(1).Select(n => n.Checked).ToArray());
                Assert.StartsWith("Status : Sync Completed", app.Sync());
                // The company list (companies and their years) goes up whole; tables only for the ticked one.
                string[] upload = app.LastUpload();
                // Statements that begin with insert into company are the company list, so only
                // there may the unticked company's guid appear.
                Assert.Contains(upload, s => s.Contains(App.CompanyGuid) && !s.StartsWith("insert into company"));
                Assert.DoesNotContain(upload, s => s.Contains(App.SecondGuid) && !s.StartsWith("insert into company"));
            }
            finally
            {
                Tick(null, true, 1);
            }
        }

        /// <summary>
        /// Returns the year nodes under the company at the given index of the tree.
        /// </summary>
        private TreeNode[] Years(int company = 0) => app.Ui(() => app.Get<TreeView>("tvCompany").Nodes[company].Nodes.Cast<TreeNode>().ToArray());

        /// <summary>Ticks or unticks a year (or with none, the company) as a mouse click does (mono's TreeView marks the reason first).</summary>
        private void Tick(string year, bool check, int company = 0) => app.Ui(() =>
        {
            TreeNode node = app.Get<TreeView>("tvCompany").Nodes[company];
            // Single throws if no year node, or more than one, has that text.
            node = year == null ? node : node.Nodes.Cast<TreeNode>().Single(n => n.Text == year);
            // Setting Checked alone leaves the private check reason at its default; setting it
            // first makes the check handlers see a mouse tick.
            typeof(TreeNode).GetField("check_reason", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(node, TreeViewAction.ByMouse);
            node.Checked = check;
        });

        [Fact]
        public void FirstSyncReachesTheCloud()
        {
            // A cloud that holds nothing of this machine yet, as before its first sync.
            File.Delete(Path.Combine(app.Cloud.State, "machine-" + Globals.mId + ".db"));
            // The sync must add exactly one request to the cloud's count.
            int before = app.CloudRequests();

            Assert.StartsWith("Status : Sync Completed", app.Sync());

            Assert.Equal(before + 1, app.CloudRequests());
            // Both companies, each voucher under its own company's id (the stand-in's guids start with it).
            var tallyGuids = app.TallyVouchers().Concat(app.TallyVouchers("Nilgiri Tea Estates")).Select(v => v.Split('\t')[0]).OrderBy(g => g);
            // The distinct rows give one guid per voucher with the company id it was stored under.
            var cloud = app.MachineDb("select distinct guid, comp_id from trn_voucher").Rows.Cast<DataRow>().ToList();
            Assert.Equal(tallyGuids, cloud.Select(r => (string)r["guid"]).OrderBy(g => g));
            // Each stored guid must begin with the comp_id it sits under, so no voucher lands
            // under the wrong company.
            Assert.All(cloud, r => Assert.StartsWith((string)r["comp_id"], (string)r["guid"]));
            Assert.Equal(new object[] { "Brari Traders", "Nilgiri Tea Estates" }, App.Column(app.MachineDb("select name from company order by name")));
        }

        [Fact]
        public void DeltaSyncCarriesTheChangeAndTheDeletedVoucher()
        {
            // When the cloud holds no vouchers yet, a first full sync runs here, so the sync below
            // is a delta.
            if (app.MachineDb("select guid from trn_voucher").Rows.Count == 0)
            {
                app.Sync();
            }
            // A change in Tally: a voucher entered there, and another one deleted.
            string number = "D-" + Environment.TickCount;
            Assert.Equal("SUCCESS", new TallyWs.TallyXml().InsertVoucher("Brari Traders", Receipt(number, "Acme Retail").ToString()));
            // TallyVouchers returns tab-separated lines: field 0 is the guid and field 3 the
            // voucher number.
            string added = app.TallyVouchers().Single(v => v.Split('\t')[3] == number).Split('\t')[0];
            // Any voucher other than the new one is chosen for deletion.
            string deleted = app.TallyVouchers().First(v => v.Split('\t')[0] != added).Split('\t')[0];
            app.Tally.Cli("delete-voucher", deleted);

            Assert.StartsWith("Status : Sync Completed", app.Sync());

            // The upload carries the new voucher alone, and the cloud drops the deleted one.
            string vouchers = app.LastUpload().Single(s => s.StartsWith("insert into trn_voucher("));
            // Of all Tally guids, only those found in the voucher insert statement are kept;
            // exactly the new one must remain.
            Assert.Equal(new[] { added }, app.TallyVouchers().Select(v => v.Split('\t')[0]).Where(vouchers.Contains));
            // The deletion reaches the cloud as a row in _delete naming the table and the guid.
            Assert.Contains(deleted, App.Column(app.MachineDb("select guid from _delete where tablename='trn_voucher'")));
            var cloud = App.Column(app.MachineDb("select guid from trn_voucher"));
            Assert.Contains(added, cloud);
            Assert.DoesNotContain(deleted, cloud);
        }

        /// <summary>
        /// Builds the receipt JSON used both to insert a voucher into Tally directly and as a phone
        /// entry: a fixed date, 50 in cash against the given ledger.
        /// </summary>
        public static JObject Receipt(string number, string ledger) => new JObject
        {
            ["id"] = 0, ["voucherType"] = "Receipt", ["voucherDate"] = "20240410", ["ledgerName"] = ledger, ["voucherNumber"] = number,
            ["narration"] = "from phone", ["ledgerAmount"] = "50", ["paymentMode"] = "Cash", ["paymentModeAmount"] = "50", ["isOptional"] = "No",
        };

        [Fact]
        public void AutoSyncTimerTickStartsASync()
        {
            int before = app.CloudRequests();
            var timer = app.Get<Timer>("tmTallySync");
            // A 20-minute period sets the next-schedule label, while the 200 ms interval makes the
            // first tick come almost at once.
            app.Ui(() => { app.Get<NumericUpDown>("numSyncMin").Value = 20; timer.Interval = 200; timer.Enabled = true; });
            try
            {
                Assert.True(App.WaitFor(() => Globals.isTallySyncing, 10), "the tick started no sync");
            }
            finally
            {
                // The timer is stopped as soon as a sync has begun, so no second tick starts
                // another.
                app.Ui(() => timer.Enabled = false);
            }
            Assert.True(App.WaitFor(() => !Globals.isTallySyncing, 120), "the sync did not end");
            Assert.StartsWith("Status : Sync Completed", app.Text("lblStatus"));
            Assert.Equal(before + 1, app.CloudRequests());
            var next = DateTime.Parse(app.Text("lblNextSchedule"));
            // The label holds a time of day only: one past midnight is the next day.
            Assert.InRange(((next - DateTime.Now).TotalMinutes + 1440) % 1440, 18, 21);
        }

        [Fact]
        public void SettingsAreSavedRegisteredAtLogonAndReadBackAtStart()
        {
            // The running Tally's port is saved, so the program still reaches it after the save.
            string port = app.Tally.Port.ToString();
            // The first click switches to editing: the button reads Save and the fields are
            // enabled.
            app.Click("btnSettings");
            Assert.Equal("Save", app.Text("btnSettings"));
            Assert.True(app.Ui(() => app.Get<TextBox>("txtHost").Enabled));
            app.Ui(() =>
            {
                app.Get<TextBox>("txtHost").Text = "127.0.0.1";
                app.Get<TextBox>("txtPort").Text = port;
                app.Get<CheckBox>("chkAutoSync").Checked = true;
                app.Get<NumericUpDown>("numSyncMin").Value = 45;
            });
            app.Click("btnSettings");

            Assert.Equal("Edit", app.Text("btnSettings"));
            // config.xml holds entry elements keyed by their name attribute; ToDictionary throws
            // if a name occurs twice.
            var saved = XDocument.Load(Path.Combine(Globals.appDataPath, "config.xml")).Descendants("entry").ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            Assert.Equal("127.0.0.1", saved["TallyHost"]);
            Assert.Equal(port, saved["TallyPort"]);
            Assert.Equal("45", saved["SyncMinutes"]);
            Assert.Equal("True", saved["AutoSync"]);
            // Saving with auto sync on writes a Run value ending in the quoted program path
            // followed by AUTO.
            Assert.EndsWith("\" AUTO", RunKey());
            // 45 minutes become 45 × 60 × 1000 = 2,700,000 ms on the sync timer.
            Assert.Equal(45 * 60 * 1000, app.Ui(() => app.Get<Timer>("tmTallySync").Interval));

            // The next start reads them back.
            Globals.TallyHost = "elsewhere";
            // The globals are given other values so the read-back below can be told apart from
            // what was already there.
            Globals.TallyPort = "1";
            Globals.syncMinutes = 1;
            Globals.autosync = false;
            WelcomeLoad();
            Assert.Equal(("127.0.0.1", port, 45, true), (Globals.TallyHost, Globals.TallyPort, Globals.syncMinutes, Globals.autosync));

            app.Click("btnSettings");
            app.Ui(() => app.Get<CheckBox>("chkAutoSync").Checked = false);
            app.Click("btnSettings");
            // Saving with auto sync off removes the Run value, so RunKey gives null, and the timer
            // stops.
            Assert.Null(RunKey());
            Assert.Equal("Manual", app.Text("lblNextSchedule"));
            Assert.False(app.Ui(() => app.Get<Timer>("tmTallySync").Enabled));
            // Auto sync is turned back on for the tests that follow.
            Globals.autosync = true;
        }

        private static string RunKey()
        {
            // Opened read-only; GetValue returns null when the value is absent, and so does the as
            // string cast on a value of another type.
            using (var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                return key.GetValue("BrariVia") as string;
            }
        }

        /// <summary>
        /// Runs frmWelcome's start up to its registration call; what would follow (another main
        /// window) is posted to a context that drops it.
        /// </summary>
        private void WelcomeLoad() => app.Ui(() =>
        {
            // The UI thread's own context is kept so it can be put back once the handler returns.
            var ui = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new Dropping());
            try
            {
                // The Shown handler reads config.xml into Globals and registers; what it posts
                // afterwards goes to Dropping.
                App.CallPrivate(new frmWelcome(), "frmWelcome_Shown", null, EventArgs.Empty);
            }
            finally
            {
                // Restoring the context lets the real main window keep posting work as before.
                SynchronizationContext.SetSynchronizationContext(ui);
            }
        });

        private class Dropping : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks are discarded, so nothing queued during WelcomeLoad ever runs.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }

            /// <summary>
            /// Copies of the context are the same instance, so code that copies it also drops its
            /// posts.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }

        [Fact]
        public void IpBroadcastShowsThePairingQrCode()
        {
            var picture = app.Get<PictureBox>("picQrCode");
            // Clearing the image and the current IP makes the next broadcast look like a change,
            // so a new QR code is drawn.
            app.Ui(() => picture.Image = null);
            Globals.currentIP = "";   // as before the first broadcast

            Assert.True(App.WaitFor(() => app.Ui(() => picture.Image != null), 20), "no QR code after the broadcast");
            var qr = JObject.Parse(Globals.qrCodeStr);
            Assert.Equal(Globals.mId, (long)qr["machineId"]);
            Assert.Equal(Globals.enckey, (string)qr["key"]);
            Assert.Equal(Globals.nlmUser.NLM.GetInternetIP(), (string)qr["ipAddress"]);
            Assert.Equal(qr["ipAddress"].ToString(), app.CloudDb("select ip from machines").Rows[0][0]);
            // PureBarcode tells ZXing the bitmap holds only the code; the decoded text must equal
            // qrCodeStr exactly.
            string decoded = app.Ui(() => new ZXing.BarcodeReader { Options = { PureBarcode = true } }.Decode((Bitmap)picture.Image).Text);
            Assert.Equal(Globals.qrCodeStr, decoded);
            // The QR dialog must show the very Image object of the main window, not a copy.
            Assert.Same(app.Ui(() => picture.Image), app.Ui(() => App.Find<PictureBox>(new frmQRDialog()).Single().Image));
        }

        [Fact]
        public void PhoneUserIsListedApprovedAndRemoved()
        {
            // The cloud's command line prints the new user's id, trimmed here of its line ending.
            string id = app.Cloud.Cli("add-user", "--machine", Globals.mId.ToString(), "--name", "Asha", "--email", "asha@example.in", "--device", "Pixel 7").Trim();
            var grid = app.Get<DataGridView>("dgvUsers");
            // Re-evaluated on each call, since the grid reloads: the index of the row whose cell 1
            // holds the id, or -1 when none does.
            Func<int> row = () => app.Ui(() => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells[1].Value?.ToString() == id)?.Index ?? -1);
            Assert.True(App.WaitFor(() => row() >= 0, 15), "the new user is not in the grid");
            // Cell 2 shows the name and the device on two lines.
            Assert.Equal("Asha\nPixel 7", app.Ui(() => grid.Rows[row()].Cells[2].Value));
            Assert.Equal("1", app.Ui(() => grid.Rows[row()].Cells[5].Value.ToString()));

            // The handler is registered before the click is posted, because the dialog is modal
            // and a Ui call would wait inside it.
            var permissions = app.Answer(f => f is frmPermissions, f => { App.Press(f, "Save"); return true; });
            // Column 3 of the user's row approves; it opens frmPermissions, saved as it stands.
            app.Post(() => App.CallPrivate(grid, "OnCellContentClick", new DataGridViewCellEventArgs(3, row())));
            Assert.True(permissions.Result, "frmPermissions did not open");
            Assert.True(App.WaitFor(() => UserStatus(id) == "APPROVED", 15), "the cloud user stayed " + UserStatus(id));
            // Approval is also stored locally, together with at least one company permission for
            // the user.
            Assert.True(App.WaitFor(() => App.Local("select status from clients where client_id=" + id).Rows[0][0].ToString() == "APPROVED", 15));
            Assert.NotEqual(0, Convert.ToInt32(App.Local("select count(*) from client_comp_permissions where client_id=" + id).Rows[0][0]));
            app.Ready();

            var confirm = app.AnswerMessageBox();
            // Column 4 removes the user after a confirmation whose text is returned by
            // confirm.Result.
            app.Post(() => App.CallPrivate(grid, "OnCellContentClick", new DataGridViewCellEventArgs(4, row())));
            Assert.StartsWith("Remove user Asha-Pixel 7.", confirm.Result);
            Assert.True(App.WaitFor(() => UserStatus(id) == "BLOCKED", 15), "the cloud user stayed " + UserStatus(id));
            Assert.True(App.WaitFor(() => row() < 0, 15), "the user stayed in the grid");
        }

        /// <summary>
        /// Rows[0] throws if the cloud has no user with that id.
        /// </summary>
        private string UserStatus(string id) => app.CloudDb("select status from users where client_id=" + id).Rows[0][0] as string;

        [Fact]
        public void PhoneEntryReachesTallyAndItsStatusTheCloud()
        {
            string number = "P-" + Environment.TickCount;
            // AddEntry places the receipt in the cloud as a phone entry and returns its id.
            string id = app.AddEntry(Receipt(number, "Acme Retail"));
            // Both counts are taken before the window goes to the tray, so later waits measure
            // only what follows.
            int before = app.CloudRequests(), acks = Acks();

            app.Click("btnTray");   // the phone's entries are taken while the window sits in the tray
            try
            {
                // Status 1 in the cloud marks the entry as applied to Tally.
                Assert.True(App.WaitFor(() => EntryStatus(id) == "1", 30), "the entry's status stayed " + EntryStatus(id));
                Assert.Contains(app.TallyVouchers(), v => v.Split('\t')[3] == number);
                var stored = App.Local("select status, status_desc from data_entry where req_type='VOUCHER' and req_id=" + id).Rows[0];
                Assert.Equal(("1", "SUCCESS"), (stored[0].ToString(), stored[1].ToString()));
                // Then Tally is synced to the cloud.
                Assert.True(App.WaitFor(() => app.CloudRequests() > before && !Globals.isTallySyncing, 90), "no sync followed the entry");
                // And the two acknowledgements go.
                Assert.True(App.WaitFor(() => Acks() >= acks + 2, 30), "the acknowledgements were not sent");
            }
            finally
            {
                // The window is shown again whatever happened, for later tests.
                app.Show();
            }
        }

        /// <summary>
        /// Counts the acknowledgements sent to the two endpoints; it only grows, so the test
        /// compares against an earlier count.
        /// </summary>
        private int Acks() => app.CloudDb("select * from acks where endpoint in ('desktop-action-deleted','added-user-history')").Rows.Count;

        /// <summary>
        /// Rows[0] throws if the cloud has no entry with that id.
        /// </summary>
        private string EntryStatus(string id) => app.CloudDb("select status from entries where id=" + id).Rows[0][0].ToString();

        [Fact]
        public void ClearDataEmptiesTheCloudAndTheLocalDatabase()
        {
            Globals.autosync = true;   // the form then closes to the tray instead of ending the process
            // Something in each database to be cleared.
            Globals.db.ExecuteNonQuery("insert into data_entry(req_id,req_type,status,status_desc) values (999999,'VOUCHER',1,'kept before clearing')");
            app.Cloud.Cli("add-user", "--machine", Globals.mId.ToString(), "--name", "Ravi", "--email", "ravi@example.in", "--device", "Moto");
            try
            {
                // The deletion dialog is answered with Delete all, then the result message box is
                // captured.
                var confirm = app.Answer(f => f is frmDeleteDialog, f => { App.Press(f, "Delete all"); return true; });
                var done = app.AnswerMessageBox();
                app.Post(() => app.Get<Button>("btnClear").PerformClick());
                Assert.True(confirm.Result, "frmDeleteDialog did not open");
                Assert.StartsWith("Data deleted successfully", done.Result);
                // With auto sync on, the main window hides after clearing instead of the process
                // ending.
                Assert.True(App.WaitFor(() => !app.Ui(() => app.Main.Visible), 10), "the window did not close");

                Assert.Equal(0, App.Local("select * from data_entry where req_id=999999").Rows.Count);
                Assert.Equal(0, app.CloudDb("select * from users where machine_id=" + Globals.mId).Rows.Count);
                Assert.Equal(0, app.MachineDb("select * from trn_voucher").Rows.Count);
                // Exactly one clear-user-data acknowledgement must reach the cloud.
                Assert.Equal(1, app.CloudDb("select * from acks where endpoint='clear-user-data'").Rows.Count);
            }
            finally
            {
                // Ready restores the app for the tests that follow.
                app.Ready();
            }
        }

        [Fact]
        public void FeaturesShowWhatTheCloudAnswered()
        {
            // subscription stays empty until the cloud's answer to check-internet-conn has been
            // read.
            Assert.True(App.WaitFor(() => Globals.subscription != "", 20), "check-internet-conn was not read");
            var features = app.Answer(f => f is frmFeatures, f =>
            {
                // All label texts are gathered before closing, so the handler returns what the
                // form showed.
                string text = string.Join("\n", App.Find<Label>(f).Select(l => l.Text));
                f.Close();
                return text;
            });
            // Clicking pbSettings opens frmFeatures; the main window returns once it closes.
            app.Post(() => App.CallPrivate(app.Get<PictureBox>("pbSettings"), "OnClick", EventArgs.Empty));
            var machine = app.CloudDb("select subscription, sub_end, trial_end, bot_msg from machines").Rows[0];
            Assert.NotNull(features.Result);
            // Each of the machine's subscription, end dates and message must appear in the form's
            // text.
            foreach (object value in machine.ItemArray)
            {
                Assert.Contains(value.ToString(), features.Result);
            }
            Assert.Contains("Your trial ends in", features.Result);
            Assert.True(App.WaitFor(() => app.Ui(() => app.Main.Visible), 10), "the main window did not come back");
        }

        [Fact]
        public void BackupWritesAReadableCopyOfTheLocalDatabase()
        {
            string file = Path.Combine(app.Root, "backup-" + Environment.TickCount + ".db");
            var backup = app.Answer(f => f is frmBackup, f => { App.Press(f, "Choose file and back up..."); return true; });
            // mono shows its SaveFileDialog as an internal DialogForm; the FileDialog behind it is
            // found among that form's private fields.
            var dialog = app.Answer(f => f.GetType().Name == "DialogForm", f =>
            {
                // mono's own SaveFileDialog: type the name, press Save.
                var owner = f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(x => x.GetValue(f)).OfType<FileDialog>().Single();
                // Reads a private field of the FileDialog by name, giving the file name box and
                // the Save button.
                Func<string, object> part = name => typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
                ((ComboBox)part("fileNameComboBox")).Text = file;
                ((Button)part("openSaveButton")).PerformClick();
                return true;
            });
            app.Post(() => app.Get<Button>("btnBackup").PerformClick());
            Assert.True(backup.Result && dialog.Result, "frmBackup or its file dialog did not open");
            string result = null;
            // Polls until the last label of frmBackup is non-empty, closing the form once a result
            // shows; result keeps the last text read.
            Assert.True(App.WaitFor(() => (result = app.Ui(() =>
            {
                Form form = Application.OpenForms.OfType<frmBackup>().Single();
                string text = App.Find<Label>(form).Last().Text;
                if (text != "") form.Close();
                return text;
            })) != "", 15), "frmBackup showed no result");
            Assert.StartsWith("Done", result);

            // Read Only opens the copy without changing it; its company_finyear count must equal
            // the live database's.
            using (var copy = new SQLiteConnection("Data Source=" + file + ";Read Only=True"))
            {
                copy.Open();
                Assert.Equal(App.Local("select count(*) from company_finyear").Rows[0][0], new SQLiteCommand("select count(*) from company_finyear", copy).ExecuteScalar());
            }
        }

        [Fact]
        public void TrayButtonTrayIconAndCloseKeepTheProgramRunning()
        {
            // Auto sync on makes the tray button and Close hide the window instead of ending the
            // program.
            Globals.autosync = true;
            var tray = app.Get<NotifyIcon>("notifyIcon1");
            app.Click("btnTray");
            Assert.False(app.Ui(() => app.Main.Visible));
            Assert.True(app.Ui(() => tray.Visible));

            // A left click on the tray icon brings the main window back and hides the icon.
            app.Ui(() => App.CallPrivate(tray, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
            Assert.True(app.Ui(() => app.Main.Visible));
            Assert.False(app.Ui(() => tray.Visible));

            // Closing hides the window to the tray; the form stays in Application.OpenForms.
            app.Ui(() => app.Main.Close());
            Assert.False(app.Ui(() => app.Main.Visible));
            Assert.True(app.Ui(() => tray.Visible));
            Assert.Contains(app.Main, app.Ui(() => Application.OpenForms.Cast<Form>().ToList()));
            // Still running, it keeps a script open for what it writes next.
            Assert.True(File.Exists(Globals.SqlFileName));
        }
    }
}
