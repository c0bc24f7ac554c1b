/*
 * A Windows Forms window that drives the Tally sync. The window lists companies and their
 * financial years from the local SQLite database in a tree and shows which client devices are
 * pending or approved. It also shows a QR code and the Tally, internet, RAM and CPU status. A sync
 * runs each selected company through the shared TallyXml instance on a background task, one after
 * another. It then awaits the tasks gathered in Globals.tasksToWait and uploads. The
 * Globals.isTallySyncing flag and tallySyncTask link a Stop click to the running loop and make a
 * new start wait for the last company. Helpers that check InvokeRequired let other threads update
 * labels, the grid and the buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Management;
using System.Windows.Forms;
using System.Xml.Serialization;
using ZXing.QrCode;
using ZXing.Common;
using BrariVia.TallyWs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Drawing.Imaging;
using AutoUpdaterDotNET;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using BrariVia.Properties;

namespace BrariVia
{
    public partial class frmMain : Form
    {
        private bool showVersionUpdate;
        private bool showDataEntry;
        private bool isCompanyLoaded;
        private DateTime nextStartTime;
        private bool isBusy;  // this is used to block continuous clicks on export/import buttons    
        /// <summary>
        /// Because the field starts as an already-completed task, the first await in
        /// StartTallySchedule returns at once; each company's sync then replaces it.
        /// </summary>
        private Task tallySyncTask = Task.CompletedTask;  // the company syncTally is running on txl
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Panel pnlSettings;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.PictureBox picQrCode;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.TextBox txtHost;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.NumericUpDown numSyncMin;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.PictureBox pboxTallyStatus;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.PictureBox pboxInternetStatus;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Timer tmTallySync;
        private System.Windows.Forms.DataGridView dgvUsers;
        private System.Windows.Forms.Label lblClients;
        private System.Windows.Forms.DataGridViewImageColumn dataGridViewImageColumn1;
        private System.Windows.Forms.DataGridViewImageColumn dataGridViewImageColumn2;
        private System.Windows.Forms.DataGridViewImageColumn dataGridViewImageColumn3;
        private System.Windows.Forms.Label lblVerUpdate;
        private System.Windows.Forms.Label lblTallyRunning;
        private System.Windows.Forms.Label lblCpu;
        private System.Windows.Forms.Label lblAvlRam;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.CheckBox chkAutoSync;
        private System.Windows.Forms.Button btnBackup;
        private System.Windows.Forms.TreeView tvCompany;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label lblQRDownload;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Button btnClientsRefresh;
        private System.Windows.Forms.Label lblNextSchedule;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.ProgressBar pgbarStatus1;
        private System.Windows.Forms.Label lblPgBarValue;
        private System.Windows.Forms.DataGridViewImageColumn dot;
        private System.Windows.Forms.DataGridViewTextBoxColumn Id;
        private System.Windows.Forms.DataGridViewTextBoxColumn name;
        private System.Windows.Forms.DataGridViewImageColumn Assign;
        private System.Windows.Forms.DataGridViewImageColumn Block;
        private System.Windows.Forms.DataGridViewTextBoxColumn status;
        private System.Windows.Forms.Label lblRemoving;
        private System.Windows.Forms.PictureBox pictureBoxLoading;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Timer tmTallyDelete;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Button btnSettings;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnClear;
        private System.Windows.Forms.Label lblDataEntry;
        private System.Windows.Forms.Label label17;
        /// <summary>
        /// A single TallyXml object serves every Tally call in this form: the company list, the
        /// active-company lookup, each company's sync and the final ChangeDate.
        /// </summary>
        TallyXml txl = new TallyXml();

        /// <summary>
        /// The window is hidden before its controls are built; frmMain_Load later decides whether
        /// it is shown or sent to the tray.
        /// </summary>
        public frmMain()
        {
            this.Hide();

            // System.Data.SQLite reads this environment variable as the folder to search for its
            // native library. It is set to the executable's folder before any database is opened.
            Environment.SetEnvironmentVariable("PreLoadSQLite_BaseDirectory", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            InitializeComponent();
            // When AutoUpdater.NET raises its exit event for an update, the handler below ends the
            // application through Application.Exit.
            AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;
        }
        /// <summary>
        /// When called from a worker thread, it calls itself again through Invoke on the UI thread,
        /// so the label is only written by the else branch. Invoke blocks the caller until that
        /// write is done.
        /// </summary>
        private void SetAvlRamText(string text)
        {
            if (this.lblAvlRam.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetAvlRamText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.lblAvlRam.Text = text;
            }
        }
        private void SetCpuText(string text)
        {
            if (this.lblCpu.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetCpuText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.lblCpu.Text = text;
            }
        }
        /// <summary>
        /// The text argument is ignored; it exists only to match the string signature of
        /// SetTextCallback. The grid is rebuilt from the clients table on the UI thread.
        /// </summary>
        private void RefreshGrid(string text)
        {
            if (this.dgvUsers.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(RefreshGrid);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.LoadClients();
                this.dgvUsers.Refresh();
            }
        }
        /// <summary>
        /// A non-empty text shows the loading picture with that text, and an empty string hides
        /// both.
        /// </summary>
        private void ShowLoadingBox(string text)
        {
            if (this.dgvUsers.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(ShowLoadingBox);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                if (text != "")
                {
                    pictureBoxLoading.Visible = true;
                    lblRemoving.Text = text;
                    lblRemoving.Visible = true; ;
                }
                else
                {
                    pictureBoxLoading.Visible = false;
                    lblRemoving.Visible = false; ;
                }
            }
        }
        /// <summary>
        /// Start and Stop share this button. isTallyConnected is the value frmMain_Load got from
        /// chk_TallyConn, so it is not checked again here.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {

            if (!Globals.isTallyConnected)
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "Status : Unable to sync, as Tally is Disconnected. Please start tally and try again.";
                return;
            }

            // Only top-level company nodes are checked here. A year node can only be ticked below
            // a company, and LoadCompany ticks a company whenever one of its years is selected.
            if (!tvCompany.Nodes.Cast<TreeNode>().Any(n => n.Checked == true))
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "Error : Please select company/ies and financial years to sync.";
                return;
            }

            // A second click while syncing only clears the flag. The running company finishes, and
            // StartTallySchedule stops before the next one; a new start waits for it.
            if (Globals.isTallySyncing)
            {
                isBusy = false;
                Globals.isTallySyncing = false;
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "Tally Syncing will be stopped very soon.";
                Task.WaitAll();

                btnStart.Text = "Start Syncing";
                lblStatus.Text = "Status : Tally Syncing is Stopped.";
            }
            else
            {
                // A manual start passes false for auto-sync, delete and update.
                StartTallySchedule(false, false, false);
            }
        }
        /// <summary>
        /// Because the method is async void, its caller returns at the first await, and any
        /// exception after that surfaces on the UI thread's context. The run reloads companies,
        /// extracts each selected company, restores Tally's active company and dates, awaits the
        /// queued tasks and uploads. Progress is reported at 0, 10 and 40 percent in between.
        /// </summary>
        private async void StartTallySchedule(bool isAutoSync,
            bool isDelete,
            bool isUpdate)
        {
            string cmpName = "";
            string startdate = "";
            string enddate = "";
            string tsql = "";
            // This waits for a company sync left running by an earlier Stop, so two syncTally
            // calls never overlap on the shared TallyXml.
            await tallySyncTask;
            // If another run set the flag while this one waited, this call ends without doing
            // anything.
            if (Globals.isTallySyncing) { return; }
            Globals.OpenSqlFile();

            // The tree is rebuilt from Tally and the database, so the ticks used below are those
            // saved in the company tables.
            isCompanyLoaded = LoadCompany();

            if (isCompanyLoaded)
            {
                // The image Tag is what pboxTallyStatus_MouseHover reads to choose its tooltip.
                pboxTallyStatus.Image = Resources.Green1;
                pboxTallyStatus.Image.Tag = "CONNECTED";
                lblTallyRunning.Visible = false;
            }
            else
            {
                pboxTallyStatus.Image = Resources.Red;
                pboxTallyStatus.Image.Tag = "DISCONNECTED";
                lblTallyRunning.Visible = true;
                lblStatus.Text = "Error : Unable to sync because Tally is not connected.";
                lblStatus.ForeColor = Color.Red;
                return;
            }

            if (!tvCompany.Nodes.Cast<TreeNode>().Any(n => n.Checked == true))
            {
                lblStatus.Text = "Error : Please select company/ies and financial years to sync.";
                lblStatus.ForeColor = Color.Red;
                return;
            }


            // The flag is checked again because the awaits above let other clicks and timers run
            // in between.
            if (!Globals.isTallySyncing)
            {
                btnStart.Text = "Stop Syncing";

                isBusy = true;
                Globals.isTallySyncing = true;

                updatePG("Status : Extracting Tally data of selected companies..", Color.Blue, 0, Color.Black);
                // The Progress object is created on the UI thread, so its handler runs there. Each
                // report is "text,percent". For example, "Extracting ledgers,25" shows "Extracting
                // ledgers" at 25. The message must not contain a comma, since only the parts
                // before and after the first comma are used.
                var progressTally = new Progress<string>(strPercent =>
                {
                    GC.Collect();
                    SetAvlRamText(Globals.getAvailableRAM() + " MB");
                    SetCpuText(Globals.getCurrentCpuUsage() + " %");

                    Application.DoEvents();

                    string strText = strPercent.Split(',')[0];
                    int strValue = Convert.ToInt32(strPercent.Split(',')[1]);


                    // Clearing isTallySyncing makes the company loop break before its next
                    // company. The run then returns after ChangeDate, without waiting on the
                    // queued tasks or uploading.
                    if (strValue == 101) // to handle Insufficient Memory Stop from txl.synTally().
                    {
                        strValue = 0; // to avoid 101 from assinging to progressbar.
                        Globals.isTallySyncing = false;
                        btnStart.Text = "Start Syncing";
                        updatePG("Error : Tally syncing is stopped because the available system memory is less than 100 MB", Color.Red, 0, Color.Black);
                        Task.WaitAll();
                        MessageBox.Show("Tally syncing is stopped because the available system memory is less than 100 MB");
                        Globals.writeLog("Sync_Memory", "Tally syncing is stopped because the available system memory is less than 100 MB." +
                            "  Available Ram = " + Globals.getAvailableRAM() + " MB" +
                            ", CPU Usage = " + Globals.getCurrentCpuUsage() + " %");
                    }

                    updatePG(strText, Color.Black, strValue, Color.Black);
                });
                // The active company name and date range are read once before the loop and passed
                // back unchanged to ChangeDate after it.
                txl.GetActiveCompanyDetails(ref cmpName, ref startdate, ref enddate); // To get Range of dates
                // Only companies that are ticked and still present in Tally are synced, in
                // ascending id order.
                tsql = "select guid,name from company where selected=1 and inTally=1 order by id";
                DataTable dt = Globals.db.GetDataTable(tsql);

                if (dt.Rows.Count == 0)
                {
                    updatePG("Error : No company found for syncing ", Color.Red, 0, Color.Black);
                    Globals.isTallySyncing = false;
                    btnStart.Text = "Start Syncing";
                }
                else
                {
                    foreach (DataRow drCompany in dt.Rows)
                    {
                        // A Stop click only takes effect between companies.
                        if (!Globals.isTallySyncing) { break; }
                        Application.DoEvents();
                        lblStatus.Text = "Status : Extracting Master data of " + drCompany["name"].ToString();
                        // Storing each company's task in tallySyncTask before awaiting it lets a
                        // Stop followed by a new Start wait for this company through the await at
                        // the top.
                        await (tallySyncTask = Task.Run(() => txl.syncTally(drCompany["guid"].ToString(), drCompany["name"].ToString(), isAutoSync,
                            isDelete, isUpdate, progressTally)));
                    }
                    // This runs whether the loop finished or was stopped, so the original company
                    // and dates are restored in both cases.
                    txl.ChangeDate(cmpName, startdate, enddate); // To revert back to Original Date.

                    // On a stop, the queued tasks are dropped without being awaited and nothing is
                    // uploaded.
                    if (!Globals.isTallySyncing) { Globals.tasksToWait.Clear(); return; }

                    updatePG("Status : Data extraction completed, Preparing data for syncing.", Color.Black, 10, Color.Black);
                    // Every task gathered in Globals.tasksToWait during extraction must finish
                    // before the upload starts; the list is then emptied for the next run.
                    await Task.WhenAll(Globals.tasksToWait.ToArray());
                    Globals.tasksToWait.Clear();

                    updatePG("Status : Data processing completed, syncing to cloud.", Color.Black, 40, Color.Black);
                    await RecursiveCloudUpload(1, isAutoSync);

                    Globals.isTallySyncing = false;
                    btnStart.Text = "Start Syncing";
                }
            }
        }

        /// <summary>
        /// The window title, status icons, QR code and settings fields are filled from Globals.
        /// Tally is checked once and the company tree loaded. The clients grid and schedulers are
        /// set up before the window is shown or sent to the tray.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            try
            {
                pnlSettings.AutoScroll = false;

                lblAvlRam.Text = Globals.getAvailableRAM() + " MB";
                lblCpu.Text = Globals.getCurrentCpuUsage() + " %";
                lblVerUpdate.Visible = false;

                this.Text = "BrariVia Version : " + Globals.appVersion;
                Refresh();
                dgvUsers.AutoGenerateColumns = false;

                if (!Directory.Exists(Globals.appDataPath))
                {
                    Directory.CreateDirectory(Globals.appDataPath);
                }
                // The Tag set here is what pboxInternetStatus_MouseHover reads.
                if (!Globals.nlmUser.NLM.IsConnectedToInternet)
                {
                    pboxInternetStatus.Image = Resources.Red;
                    pboxInternetStatus.Image.Tag = "DISCONNECTED";

                }
                else
                {
                    pboxInternetStatus.Image = Resources.Green1;
                    pboxInternetStatus.Image.Tag = "CONNECTED";
                }

                GenerateQrCode(Globals.qrCodeStr);
                txtHost.Text = Globals.TallyHost.ToString();
                txtPort.Text = Globals.TallyPort.ToString();
                numSyncMin.Value = Globals.syncMinutes;
                chkAutoSync.Checked = Globals.autosync;

                // Open Sql File
                Globals.OpenSqlFile();


                // isTallyConnected becomes true when chk_TallyConn succeeds, even if LoadCompany
                // then fails. isCompanyLoaded is only set on success.
                if (Globals.chk_TallyConn())
                {
                    lblTallyRunning.Visible = false;
                    if (LoadCompany())
                    {
                        isCompanyLoaded = true;
                    }
                    Globals.isTallyConnected = true;
                    pboxTallyStatus.Image = Resources.Green1;
                    pboxTallyStatus.Image.Tag = "CONNECTED";
                    lblTallyRunning.Visible = false;
                }
                else
                {
                    pboxTallyStatus.Image = Resources.Red;
                    pboxTallyStatus.Image.Tag = "DISCONNECTED";
                    Globals.isTallyConnected = false;
                }

                LoadClients();
                EnableSchedulars();
                if (Globals.isAutoStart)
                {
                    // Show() makes the form visible once Load returns, so the hide is queued after it.
                    this.BeginInvoke(new Action(this.Hide));
                    this.ShowInTaskbar = false;
                    this.WindowState = FormWindowState.Minimized;
                    notifyIcon1.BalloonTipText = "BrariVia minimized to system tray.";
                    notifyIcon1.Visible = true;
                    notifyIcon1.ShowBalloonTip(200);
                }
                else
                {
                    this.Show();
                    this.Activate();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so a failed load still stops the form.
                Globals.writeLog("frmmain", ex.ToString());
                throw;
            }
        }
        private void AutoUpdater_ApplicationExitEvent()
        {
            Application.Exit();
        }
        /// <summary>
        /// The result is true only when getCompanies succeeds and no exception occurs while
        /// building the tree. The tree has one node per company in Tally, tagged with its guid, and
        /// a child node per financial year, tagged with its finyear_id.
        /// </summary>
        private bool LoadCompany()
        {
            bool isConnected = false;
            try
            {

                isConnected = txl.getCompanies();

                if (!isConnected) //tally failed          
                {
                    // On failure the tree is emptied, so no company from an earlier load stays
                    // tickable.
                    tvCompany.Nodes.Clear();
                    return isConnected;
                }

                tvCompany.Nodes.Clear();
                // For every selected company (a new one is) that has no selected financial year,
                // this marks its two highest-id years as selected. For example, a company with
                // years 5, 6 and 7 and none selected gets 6 and 7. Companies that already have a
                // selected year, and those the user unticked, are left alone.
                Globals.db.ExecuteNonQuery("update company_finyear set selected = 1 where id in (select id from(select id, RANK() OVER(PARTITION BY comp_id ORDER BY id desc) ValRank from company_finyear) rk where ValRank <= 2) and comp_id not in (select comp_id from company_finyear where selected = 1) and comp_id in (select guid from company where selected = 1)", false, "");
                DataTable dsCompany = Globals.db.GetDataTable("select * from company where inTally=1");
                foreach (DataRow drCompany in dsCompany.Rows)
                {
                    TreeNode tr1 = new TreeNode(drCompany["name"].ToString());
                    tr1.Tag = drCompany["guid"].ToString();

                    // A company node is ticked only when its selected value equals boxed true; a
                    // year tick below can still tick it.
                    if (drCompany["selected"].Equals(true))
                    {
                        tr1.Checked = true;
                    }
                    tvCompany.Nodes.Add(tr1);
                    isConnected = true;
                }
                for (int i = 0; i < tvCompany.Nodes.Count; i++)
                {
                    // The guid is placed in a quoted SQL literal, so each single quote is doubled.
                    // For example, a'b becomes a''b.
                    DataTable dsYear = Globals.db.GetDataTable("select finyear_id,name,selected from company_finyear where comp_id='" + tvCompany.Nodes[i].Tag.ToString().Replace("'", "''") + "'");
                    foreach (DataRow drYear in dsYear.Rows)
                    {
                        TreeNode tr2 = new TreeNode(drYear["name"].ToString());
                        tr2.Tag = drYear["finyear_id"].ToString();

                        if (drYear["selected"].Equals(true))
                        {
                            tr2.Checked = true;
                            // A selected year also ticks its company node, so the company shows as
                            // chosen even if its own selected flag is off.
                            tvCompany.Nodes[i].Checked = true;
                        }
                        tvCompany.Nodes[i].Nodes.Add(tr2);
                    }
                }
            }
            catch
            {
                // Any exception gives false, and the tree may be left partly filled.
                isConnected = false;
            }
            return isConnected;
        }

        /// <summary>
        /// Each day from the start date to the end date is yielded, both included, with the time of
        /// day dropped. A start and end two days apart give three values; an end before the start
        /// gives none.
        /// </summary>
        private static IEnumerable<DateTime> EachCalendarDay(DateTime startDate, DateTime endDate)
        {
            for (var date = startDate.Date; date.Date <= endDate.Date; date = date.AddDays(1))
                yield return date;

        }
        /// <summary>
        /// The start date is yielded, then every 15th day after it, up to the end date. For
        /// example, a span of days 0 to 39 yields days 0, 15 and 30.
        /// </summary>
        private static IEnumerable<DateTime> Each15Day(DateTime startDate, DateTime endDate)
        {
            for (var date = startDate.Date; date.Date <= endDate.Date; date = date.AddDays(15))
                yield return date;
        }

        private void btnMinimize_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // This closes whichever form is active, which may not be this one. Nothing happens
            // when the application has no active form.
            if (Form.ActiveForm != null)
                Form.ActiveForm.Close();
        }

        /// <summary>
        /// This reverses the tray state: the window is shown in the taskbar at normal size, and the
        /// tray icon is hidden.
        /// </summary>
        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            this.Show();
            this.ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            notifyIcon1.Visible = false;
        }

        private void btnTray_Click(object sender, EventArgs e)
        {
            this.Hide();
            notifyIcon1.Visible = true;
        }

        /// <summary>
        /// The text is encoded as a 400 by 400 UTF-8 QR bitmap with no ECI segment. Blank or
        /// whitespace-only text clears the picture instead.
        /// </summary>
        internal void GenerateQrCode(string qrText)
        {

            var qrEncOptions = new QrCodeEncodingOptions
            {
                DisableECI = true,
                CharacterSet = "UTF-8",
                Width = 400,
                Height = 400,
            };
            var writer = new ZXing.BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = qrEncOptions,
            };
            if (string.IsNullOrWhiteSpace(qrText) || string.IsNullOrEmpty(qrText))
            {
                picQrCode.Image = null;
                return;
            }


            using (System.Drawing.Bitmap code = writer.Write(qrText.Trim()))
            {
                // The picture box gets its own copy of the bitmap, because the writer's bitmap is
                // disposed at the end of the using block.
                picQrCode.Image = new Bitmap(code);
            }

        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (File.Exists(Globals.SqlFileName))
            {
                // The file is closed before deletion because Windows will not delete a file that
                // is still open. The delete also runs when autosync keeps the app in the tray; a
                // new file is then opened below for the statements written after it.
                Globals.CloseSqlFile();
                if (File.Exists(Globals.SqlFileName))
                {
                    File.Delete(Globals.SqlFileName);
                }

            }
            // With autosync on, the close is cancelled. A fresh SQL file is opened and the window
            // moves to the tray, so the timers keep running.
            if (Globals.autosync)
            {
                e.Cancel = true; //keeps the application running in the tray
                Globals.OpenSqlFile();
                this.Hide();
                notifyIcon1.BalloonTipText = "BrariVia minimized to system tray.";
                notifyIcon1.Visible = true;
                notifyIcon1.ShowBalloonTip(500);
                this.DialogResult = DialogResult.Cancel;
            }
            else
            {
                try
                {
                    // Without autosync, the database is closed and the application exits.
                    Globals.db.CloseDatabase();
                    // Mono's Application.Exit raises FormClosing again on this form, with no guard.
                    this.FormClosing -= frmMain_FormClosing;
                    Application.Exit();
                }
                finally
                {
                    // The finally block ends the process even if CloseDatabase or Application.Exit
                    // throws.
                    Environment.Exit(0);
                }
            }
        }

        private void pboxTallyStatus_MouseHover(object sender, EventArgs e)
        {
            if (pboxTallyStatus.Image != null)
            {
                // The check ignores case and spaces. "DISCONNECTED" does not equal "CONNECTED", so
                // it gets the "Not Connected" tooltip.
                if (pboxTallyStatus.Image.Tag.ToString().ToUpper().Trim().Equals("CONNECTED"))
                {
                    this.toolTip1.SetToolTip(this.pboxTallyStatus, "Tally Connected");
                }
                else
                {
                    this.toolTip1.SetToolTip(this.pboxTallyStatus, "Tally Not Connected");
                }
            }
        }
        private void pboxInternetStatus_MouseHover(object sender, EventArgs e)
        {
            if (pboxInternetStatus.Image.Tag != null)
            {
                if (pboxInternetStatus.Image.Tag.ToString().ToUpper().Trim().Equals("CONNECTED"))
                {
                    this.toolTip1.SetToolTip(this.pboxInternetStatus, "Internet Connected");
                }
                else
                {
                    this.toolTip1.SetToolTip(this.pboxInternetStatus, "Internet Not Connected");
                }
            }
        }
        /// <summary>
        /// Only PENDING and APPROVED clients are listed. userName is the name and device info
        /// joined by a line feed, so they show on two lines. status is 1 for pending and 0 for
        /// approved.
        /// </summary>
        private void LoadClients()
        {
            DataTable dt = Globals.db.GetDataTable(@"select client_id,name||char(10)||device_info userName,(case when status='PENDING' then 1 else 0 end) status from clients where status in ('PENDING','APPROVED')");
            this.dgvUsers.DataSource = dt;
            // Columns are bound by index: 1 to client_id, 2 to userName and 5 to status.
            this.dgvUsers.Columns[1].DataPropertyName = "client_id";
            this.dgvUsers.Columns[2].DataPropertyName = "userName";
            this.dgvUsers.Columns[5].DataPropertyName = "status";
            this.dgvUsers.Refresh();
            // With no clients, a label is shown in place of rows.
            if (dt.Rows.Count == 0)
            {
                lblClients.Visible = true;
            }
            else
            {
                lblClients.Visible = false;
                for (int i = 0; i < dgvUsers.Rows.Count; i++)
                {
                    // Approved rows (status 0) get the edit image in column 3; pending rows keep
                    // that column's default image.
                    if (dgvUsers.Rows[i].Cells[5].Value.ToString() != "1")
                    {
                        this.dgvUsers.Rows[i].Cells[3].Value = Resources.edit_btn;
                        this.dgvUsers.InvalidateCell(3, i);
                    }
                }
            }

        }

        /// <summary>
        /// Takes a desktop/get-connected-user reply, or its data array, from any thread: the
        /// clients table is made to match it on the UI thread and the grid is loaded again.
        /// </summary>
        private void RefreshClients(string text)
        {
            if (this.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(RefreshClients);
                this.Invoke(d, new object[] { text });
                return;
            }
            try
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                JToken reply = JToken.Parse(text);
                // Either a bare array or an object with an array under "data" is accepted. Any
                // other shape returns without touching the table.
                JArray users = reply as JArray ?? reply["data"] as JArray;
                if (users == null)
                {
                    return;
                }
                // The table is emptied first, so clients missing from the reply disappear. Each
                // user is then inserted with parameters through the shared SQLite connection.
                Globals.db.ExecuteNonQuery("delete from clients");
                foreach (JToken user in users)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("insert or replace into clients(client_id,name,email,device_info,status) values (@id,@name,@email,@device,@status)", SQLiteDatabase.cnn))
                    {
                        // A missing or non-numeric client_id throws here. The loop then ends, and
                        // the catch logs the whole reply text with the exception.
                        cmd.Parameters.AddWithValue("@id", (long)user["client_id"]);
                        cmd.Parameters.AddWithValue("@name", (string)user["name"]);
                        cmd.Parameters.AddWithValue("@email", (string)user["email"]);
                        cmd.Parameters.AddWithValue("@device", (string)user["device_info"]);
                        cmd.Parameters.AddWithValue("@status", (string)user["status"]);
                        cmd.ExecuteNonQuery();
                    }
                }
                // This already runs on the UI thread, so RefreshGrid reloads the grid directly.
                RefreshGrid("");
            }
            catch (Exception ex)
            {
                Globals.writeLog("RefreshClients", text + "\n" + ex.ToString());
            }
        }

        /// <summary>
        /// This turns off the start, settings, refresh, clear and backup buttons and the company
        /// tree, from any thread.
        /// </summary>
        private void disableControls()
        {
            SetSyncControls(false);
        }

        private void enableControls()
        {
            SetSyncControls(true);
        }

        /// <summary>
        /// The sync and settings controls, enabled or not, from any thread.
        /// </summary>
        private void SetSyncControls(bool enabled)
        {
            if (this.InvokeRequired)
            {
                // From a worker thread, the call is repeated on the UI thread with the same value,
                // and the caller waits for it.
                this.Invoke(new Action<bool>(SetSyncControls), enabled);
                return;
            }
            btnStart.Enabled = enabled;
            btnSettings.Enabled = enabled;
            btnRefresh.Enabled = enabled;
            btnClear.Enabled = enabled;
            btnBackup.Enabled = enabled;
            tvCompany.Enabled = enabled;
        }
    }
}
