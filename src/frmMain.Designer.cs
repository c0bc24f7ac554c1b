using System.Drawing;
using System.Windows.Forms;
using BrariVia.Properties;

namespace BrariVia
{
    partial class frmMain
    {
        private Panel pnlClients;
        private Button btnMinimize;
        private Button btnClose;
        private Button btnTray;
        private PictureBox pbSettings;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip1 = new ToolTip(this.components);
            this.notifyIcon1 = new NotifyIcon(this.components) { Icon = SystemIcons.Application, Text = "BrariVia" };
            this.notifyIcon1.MouseClick += notifyIcon_MouseClick;
            this.tmTallySync = new Timer(this.components);
            this.tmTallySync.Tick += tmTallySync_Tick;
            this.tmTallyDelete = new Timer(this.components);
            this.tmTallyDelete.Tick += tmTallyDelete_Tick;
            Font bold = new Font(this.Font, FontStyle.Bold);

            // Title bar: name, version-update notice, features picture, tray/minimize/close.
            this.panel4 = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(32, 56, 100), ForeColor = Color.White };
            this.label3 = panel4.Put(new Label { Font = new Font(this.Font.FontFamily, 13F, FontStyle.Bold) }, 12, 10, 320, 26, "BrariVia - Tally connector");
            this.lblVerUpdate = panel4.Put(new Label { Cursor = Cursors.Hand }, 340, 14, 300, 20, "A new version is available - click to update");
            this.lblVerUpdate.Click += lblVerUpdate_Click;
            this.pbSettings = panel4.Put(new PictureBox { Image = Resources.Settings, SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand }, 790, 8, 28, 28);
            this.pbSettings.Click += pbSettings_Click;
            this.toolTip1.SetToolTip(this.pbSettings, "Subscription and features");
            this.btnTray = panel4.Put(new Button { ForeColor = Color.Black, BackColor = SystemColors.Control }, 826, 9, 70, 26, "To tray");
            this.btnTray.Click += btnTray_Click;
            this.btnMinimize = panel4.Put(new Button { ForeColor = Color.Black, BackColor = SystemColors.Control }, 900, 9, 34, 26, "_");
            this.btnMinimize.Click += btnMinimize_Click;
            this.btnClose = panel4.Put(new Button { ForeColor = Color.Black, BackColor = SystemColors.Control }, 938, 9, 34, 26, "X");
            this.btnClose.Click += btnClose_Click;

            this.splitContainer1 = new SplitContainer { Size = new Size(980, 616), SplitterDistance = 560, Dock = DockStyle.Fill, IsSplitterFixed = true };

            // Left: Tally settings, companies and years, status.
            this.pnlSettings = new Panel { Dock = DockStyle.Top, Height = 100, BorderStyle = BorderStyle.FixedSingle };
            this.label6 = pnlSettings.Put(new Label { Font = bold }, 10, 6, 200, 20, "Tally settings");
            this.label4 = pnlSettings.Put(new Label(), 10, 36, 50, 20, "Host");
            this.txtHost = pnlSettings.Put(new TextBox { Enabled = false }, 62, 33, 150, 23);
            this.label5 = pnlSettings.Put(new Label(), 228, 36, 40, 20, "Port");
            this.txtPort = pnlSettings.Put(new TextBox { Enabled = false }, 270, 33, 70, 23);
            this.btnSettings = pnlSettings.Put(new Button(), 456, 31, 86, 27, "Edit");
            this.btnSettings.Click += btnSettings_Click;
            this.chkAutoSync = pnlSettings.Put(new CheckBox { Enabled = false }, 10, 66, 100, 22, "Auto sync");
            this.chkAutoSync.CheckedChanged += chkAutoSync_CheckedChanged;
            this.label8 = pnlSettings.Put(new Label(), 116, 69, 108, 20, "Every (minutes)");
            this.numSyncMin = pnlSettings.Put(new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 30, Enabled = false }, 226, 66, 70, 23);
            this.label9 = pnlSettings.Put(new Label(), 316, 69, 76, 20, "Next sync:");
            this.lblNextSchedule = pnlSettings.Put(new Label(), 394, 69, 150, 20, "Manual");

            this.panel1 = new Panel { Dock = DockStyle.Fill };
            this.label7 = panel1.Put(new Label { Font = bold }, 10, 10, 420, 20, "Companies and financial years (tick the years to sync)");
            this.btnRefresh = panel1.Put(new Button(), 456, 6, 86, 27, "Refresh");
            this.btnRefresh.Click += btnRefresh_Click;
            this.tvCompany = panel1.Put(new TreeView { CheckBoxes = true }, 10, 38, 532, 220);
            this.tvCompany.AfterCheck += tvCompany_AfterCheck;
            this.tvCompany.AfterSelect += tvCompany_AfterSelect;
            this.btnStart = panel1.Put(new Button { Font = bold }, 10, 266, 160, 34, "Start Syncing");
            this.btnStart.Click += btnStart_Click;
            this.btnBackup = panel1.Put(new Button(), 296, 266, 116, 34, "Back up data");
            this.btnBackup.Click += btnBackup_Click;
            this.btnClear = panel1.Put(new Button(), 422, 266, 120, 34, "Clear all data");
            this.btnClear.Click += btnClear_Click;

            this.panel2 = new Panel { Dock = DockStyle.Bottom, Height = 172, BorderStyle = BorderStyle.FixedSingle };
            this.label14 = panel2.Put(new Label { Font = bold }, 10, 6, 200, 20, "Status");
            this.label10 = panel2.Put(new Label(), 10, 32, 60, 20, "Tally");
            this.pboxTallyStatus = panel2.Put(new PictureBox { SizeMode = PictureBoxSizeMode.Zoom }, 72, 30, 20, 20);
            this.pboxTallyStatus.MouseHover += pboxTallyStatus_MouseHover;
            this.lblTallyRunning = panel2.Put(new Label { ForeColor = Color.Red }, 98, 32, 170, 20, "Tally is not running");
            this.label11 = panel2.Put(new Label(), 10, 58, 60, 20, "Internet");
            this.pboxInternetStatus = panel2.Put(new PictureBox { SizeMode = PictureBoxSizeMode.Zoom }, 72, 56, 20, 20);
            this.pboxInternetStatus.MouseHover += pboxInternetStatus_MouseHover;
            this.label12 = panel2.Put(new Label(), 290, 32, 80, 20, "Free RAM");
            this.lblAvlRam = panel2.Put(new Label(), 372, 32, 120, 20);
            this.label13 = panel2.Put(new Label(), 290, 58, 80, 20, "CPU");
            this.lblCpu = panel2.Put(new Label(), 372, 58, 120, 20);
            this.label18 = panel2.Put(new Label(), 10, 86, 60, 20, "Progress");
            this.pgbarStatus1 = panel2.Put(new ProgressBar(), 72, 84, 420, 20);
            this.lblPgBarValue = panel2.Put(new Label(), 498, 86, 50, 20, "0%");
            this.label17 = panel2.Put(new Label(), 10, 114, 60, 20, "Message");
            this.lblStatus = panel2.Put(new Label(), 72, 114, 476, 34, "Status : Ready");
            this.lblDataEntry = panel2.Put(new Label { ForeColor = Color.Red, Visible = false }, 72, 148, 400, 18, "Entering data from the phone into Tally...");

            this.splitContainer1.Panel1.Controls.AddRange(new Control[] { this.panel1, this.pnlSettings, this.panel2 });

            // Right: pairing QR code and the phone users.
            Control right = this.splitContainer1.Panel2;
            this.label1 = right.Put(new Label { Font = bold }, 10, 8, 300, 20, "Pair a phone");
            this.label2 = right.Put(new Label(), 10, 30, 396, 20, "Scan this code with the BrariVia mobile app.");
            this.picQrCode = right.Put(new PictureBox { Name = "picQrCode", SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand }, 10, 54, 170, 170);
            this.picQrCode.Click += picQrCode_Click;
            this.label16 = right.Put(new Label(), 192, 58, 210, 20, "Click the code to enlarge it.");
            this.lblQRDownload = right.Put(new Label { ForeColor = Color.Blue, Font = new Font(this.Font, FontStyle.Underline), Cursor = Cursors.Hand }, 192, 86, 210, 20, "Save the QR code as an image");
            this.lblQRDownload.Click += lblQRDownload_Click;

            this.pnlClients = new Panel { Dock = DockStyle.Bottom, Height = 384 };
            this.label15 = pnlClients.Put(new Label { Font = bold }, 10, 8, 200, 20, "Connected users");
            this.btnClientsRefresh = pnlClients.Put(new Button(), 320, 4, 86, 27, "Refresh");
            this.btnClientsRefresh.Click += btnClientsRefresh_Click;
            this.lblClients = pnlClients.Put(new Label { TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White }, 20, 150, 376, 44, "No users yet. Scan the QR code with the mobile app to connect one.");
            this.pictureBoxLoading = pnlClients.Put(new PictureBox { Image = Resources.loader, SizeMode = PictureBoxSizeMode.Zoom, Visible = false }, 10, 346, 24, 24);
            this.lblRemoving = pnlClients.Put(new Label { Visible = false }, 40, 350, 300, 20);
            this.dot = new DataGridViewImageColumn { HeaderText = "", Image = Resources.dot, ImageLayout = DataGridViewImageCellLayout.Zoom, Width = 24 };
            this.Id = new DataGridViewTextBoxColumn { HeaderText = "Id", DataPropertyName = "client_id", Visible = false };
            this.name = new DataGridViewTextBoxColumn { HeaderText = "User", DataPropertyName = "userName", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
            this.name.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            this.Assign = new DataGridViewImageColumn { HeaderText = "Approve", Image = Resources.approve_btn, ImageLayout = DataGridViewImageCellLayout.Zoom, Width = 70 };
            this.Block = new DataGridViewImageColumn { HeaderText = "Remove", Image = Resources.remove_btn, ImageLayout = DataGridViewImageCellLayout.Zoom, Width = 70 };
            this.status = new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = "status", Visible = false };
            this.dgvUsers = pnlClients.Put(new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowTemplate = { Height = 40 },
                ScrollBars = ScrollBars.Vertical,
                BackgroundColor = Color.White
            }, 10, 36, 396, 304);
            this.dgvUsers.Columns.AddRange(this.dot, this.Id, this.name, this.Assign, this.Block, this.status);
            this.dgvUsers.CellContentClick += dgvUsers_CellContentClick;
            // Unset image cells show their column's image (Mono leaves that to CellFormatting).
            this.dgvUsers.CellFormatting += (s, e) =>
            {
                if (e.Value == null && this.dgvUsers.Columns[e.ColumnIndex] is DataGridViewImageColumn column)
                {
                    e.Value = column.Image;
                }
            };
            right.Controls.Add(this.pnlClients);

            this.ClientSize = new Size(980, 660);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BrariVia";
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.panel4);
            this.Load += frmMain_Load;
            this.FormClosing += frmMain_FormClosing;
        }
    }
}
