/*
 * Part of the main form that shows status and progress, opens child dialogs and sends update and
 * clear requests to a remote API. updatePG sets the status text and colours, then passes the
 * percentage to SetProgress, which moves the call onto the UI thread when needed. Dialog handlers
 * hide this form while a child form is open and show it again afterwards. Remote posts run on the
 * thread pool but are waited on, so the calling thread blocks until each reply arrives.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using DeviceId;
using NLog;
using NLog.Targets;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Sends the machine id with the entry's id, type, status and description as JSON, then
        /// waits for the post to finish.
        /// </summary>
        private void UpdateDE(int id,string type, int status, string desc)
        {
            string body = new JObject { ["machineId"] = Globals.mId, ["type"] = type, ["id"] = id, ["status"] = status, ["desc"] = desc }.ToString();
            Task<string> resp = Task.Run(async () => await Globals.PostApi("desktop/update-data-entries", body).ConfigureAwait(false));
            resp.Wait();
        }
        private void updatePG(string status, Color statusColor, int pgValue,Color pgColor)
        {
            // Processes pending window messages so the form can repaint during long work.
            Application.DoEvents();
            // An empty status keeps the previous text, but colours and progress still change.
            if (status != "")
            {
                lblStatus.Text = status;
            }
            // Black turns green at 50 or more, and green turns black below 50; any other case uses
            // pgColor. For example, 60 with a black label gives green, but 60 with a green label
            // gives pgColor.
            if (pgValue >= 50 && lblPgBarValue.ForeColor == Color.Black)
            {
                lblPgBarValue.ForeColor = Color.Green;
            }
            else if (pgValue < 50 && lblPgBarValue.ForeColor == Color.Green)
            {
                lblPgBarValue.ForeColor = Color.Black;
            }
            else
            {
                lblPgBarValue.ForeColor = pgColor;
            }
            lblStatus.ForeColor = statusColor;
            SetProgress(pgValue);
            lblPgBarValue.Text = pgValue + "%";
        }

        private void pbSettings_Click(object sender, EventArgs e)
        {
            frmFeatures frm = new frmFeatures();
            // Hiding in Shown keeps this form on screen until the child appears; Show runs once
            // the modal dialog closes.
            frm.Shown += delegate
            {
                this.Hide();
            };
            frm.ShowDialog();
            this.Show();
        }

        private void btnBackup_Click(object sender, EventArgs e)
        {
            frmBackup frm = new frmBackup();
            frm.Shown += delegate
            {
                this.Hide();
            };
            frm.ShowDialog();
            this.Show();
        }
        private delegate void SetProgressBar(int percentage);

        private void SetProgress(int percentage)
        {
            // Off the UI thread, the method calls itself again through Invoke, which waits until
            // the value has been set.
            if (pgbarStatus1.InvokeRequired)
            {
                SetProgressBar progressBar = new SetProgressBar(SetProgress);
                this.Invoke(progressBar, new object[] { percentage });
            }
            else
            {
                pgbarStatus1.Value = percentage;
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // The result is stored in isCompanyLoaded, and the image Tag holds a text form of the
            // state.
            isCompanyLoaded = LoadCompany();
            if (isCompanyLoaded)
            {
                pboxTallyStatus.Image = Properties.Resources.Green1;
                pboxTallyStatus.Image.Tag = "CONNECTED";
                lblTallyRunning.Visible = false;
            }
            else
            {
                pboxTallyStatus.Image = Properties.Resources.Red;
                pboxTallyStatus.Image.Tag = "DISCONNECTED";
                lblTallyRunning.Visible = true;
            }
        }

        private void tmTallyDelete_Tick(object sender, EventArgs e)
        {
            // A tick that arrives while a sync is running does nothing.
            if (!Globals.isTallySyncing)
            {
                StartTallySchedule(true,true,false);
            }
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            frmDeleteDialog frm = new frmDeleteDialog();
            frm.ShowDialog();
            // Only an "OK" answer clears data: first on the server, then in the local data file.
            if(frm.resp.Equals("OK"))
            {
                string body = "{\"machineId\": \"" + Globals.mId + "\"}";
                Task<string> resp = Task.Run(async () => await Globals.PostApi("desktop/clear-user-data", body).ConfigureAwait(false));
                resp.Wait();
                if (System.IO.File.Exists(Globals.DataFileName))
                {
                    // The database is closed and finalizers are run first, so no leftover handle
                    // keeps the file locked when it is deleted.
                    Globals.db.CloseDatabase();
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.IO.File.Delete(Globals.DataFileName);
                }
                MessageBox.Show("Data deleted successfully from cloud, Please check on mobile app.");
                this.Close();
            }
        }

        private void picQrCode_Click(object sender, EventArgs e)
        {
            frmQRDialog frm = new frmQRDialog();
            frm.ShowDialog();
        }

        private void tvCompany_AfterSelect(object sender, TreeViewEventArgs e)
        {

        }

        /// <summary>
        /// Disposes designer-created components only on explicit disposal, then lets the base form
        /// clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
