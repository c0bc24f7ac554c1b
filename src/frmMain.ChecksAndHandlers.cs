/*
 * Runs the main form's background checks and its UI event handlers: one-shot probes of the service
 * at Globals.TallyHost/TallyPort and of connected clients, endless loops that report internet
 * status and poll for data-entry requests, and a poller for cloud-sync results. The probes and
 * loops do their work inside Task.Run and share state through Globals fields such as
 * isTallyConnected, communicationAllowed, currentIP and isTallySyncing, plus the form's isBusy
 * flag. The handlers edit connection settings, manage client users and company selections, and
 * toggle the auto-sync timer. They also set the startup registry entry and save the QR image.
 */
using DeviceId;
using NLog;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.Xml;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Specialized;
using System.Data.OleDb;
using Ionic.Zip;
using System.Net.Http;
using AMS.Profile;
using kp.Toaster;
using Newtonsoft.Json;
using CrashReporterDotNET;
using AutoUpdaterDotNET;
namespace BrariVia
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Sends one probe to the configured host and port on a pool thread and sets
        /// Globals.isTallyConnected to true only when a reply parses as XML. While offline, or when
        /// the version, user or company is missing or the company is empty, it returns early and
        /// leaves the previous flag value unchanged.
        /// </summary>
        async Task CheckTallyConn(IProgress<bool> progress)
        {
           
                await Task.Run(() =>
                {
                    try
                    {
                        if (Globals.nlmUser.NLM.IsConnectedToInternet == false)
                        {
                            return;
                        }
                        // These checks come before the flag is reset at the next step, so skipping
                        // here keeps whatever connection state was last recorded.
                        if (Globals.strTallyVersion == null || Globals.nlmUser == null || Globals.company == null)
                        {
                            return;
                        }

                        if (Globals.company.Equals("")) { return; }

                        Globals.isTallyConnected = false;
                        Globals.tallyXmlLandedOn = Globals.TALLY_INITIAL_DIR;
                        // The temp file path depends on the version string: "7.0" uses the
                        // credit-notes folder and every other value uses the debit-notes folder,
                        // and both end in tmpImp.xml.
                        if (Globals.strTallyVersion.Equals("7.0"))
                        {
                            Globals.tallyXmlLandedOn = Path.Combine(Globals.tallyXmlLandedOn, Globals.TALLY_CREDITNOTES_DIR);
                        }
                        else
                        {
                            Globals.tallyXmlLandedOn = Path.Combine(Globals.tallyXmlLandedOn, Globals.TALLY_DEBITNOTES_DIR);
                        }
                        Globals.tallyXmlLandedOn = Path.Combine(Globals.tallyXmlLandedOn, "tmpImp.xml");

                        Globals.openTallyMessageBox = true;
                        // Any leftover tmpImp.xml is removed before the request and again after
                        // the reply arrives.
                        if (File.Exists(Globals.tallyXmlLandedOn))
                        {
                            File.Delete(Globals.tallyXmlLandedOn);
                        }

                        XmlDocument doc = null;
                        Globals.isTallyConnected = false;

                        var tally = new clsTally(Globals.TallyHost, Globals.TallyPort);

                        string reqStr = Globals.checkTallyConnectionXML;

                        var response = tally.sendRequest(Globals.TallyHost, Globals.TallyPort, "POST", ref reqStr);

                        doc = new XmlDocument();
                        // XmlDocument.Load throws on an empty or malformed reply, so control moves
                        // to the catch and isTallyConnected stays false.
                        doc.Load(new StringReader(response));
                        if (File.Exists(Globals.tallyXmlLandedOn))
                        {
                            File.Delete(Globals.tallyXmlLandedOn);
                        }

                        if (doc != null)
                        {
                            if (!doc.OuterXml.Equals(""))
                            {
                                Globals.isTallyConnected = true;
                                if (File.Exists(Globals.tallyXmlLandedOn))
                                {
                                    File.Delete(Globals.tallyXmlLandedOn);
                                }
                            }
                        }

                        // Busy-waits on the pool thread for a fixed number of spin iterations
                        // before the task completes.
                        Thread.SpinWait(100000000);
                    }
                    catch (Exception ex)
                    {
                        Globals.writeLog("CheckTallyConn", "ErrorInProcess:" + ex.Message);
                    }
                });
            
               
         }
        /// <summary>
        /// Loops forever. Each pass reports this machine's IP and online state to the server, and
        /// when the server allows it, broadcasts the IP and refreshes the client list. Between
        /// passes it waits the number of seconds in the InternetCheckSeconds app setting.
        /// </summary>
        async Task CheckInternetConn(IProgress<bool> progress)
        {
            while (true)
            {
                await Task.Run(() =>
                {

                    try
                    {
                        string ipaddress = "";
                        bool isCommsAllowed = false;
                        StringDictionary dict = new StringDictionary();
                        dict.Add("machineId", Globals.mId.ToString());
                        dict.Add("deviceId", Globals.desktopId);

                        NameValueCollection gets = new NameValueCollection();
                        gets.Add("action", "check_internet_conn");

                        ipaddress = Globals.nlmUser.NLM.GetInternetIP();
                        // bool.ToString gives "True" or "False", so after ToUpper the value is
                        // exactly "TRUE" or "FALSE", which the comparison below relies on.
                        string isOnline = Globals.nlmUser.NLM.IsConnectedToInternet.ToString().ToUpper();


                        dict.Add("ipAddress", ipaddress);
                        dict.Add("isOnline", isOnline);

                        if (isOnline.Equals("TRUE"))
                        {
                            Globals.sessionId = ipaddress.Replace(".", "");
                            string resp = Globals.PostApi("desktop/check-internet-conn", Globals.DictToJson(dict)).Result;
                            dynamic respdata = JsonConvert.DeserializeObject(resp);
                            // Only a SUCCESS status copies the server's notification, trial,
                            // subscription and help-text fields into Globals and allows
                            // communication for this pass.
                            if (respdata.status == "SUCCESS")
                            {
                                isCommsAllowed = true;
                                Globals.showNotification = respdata.data.showWN;
                                Globals.showContinue = respdata.data.showCONT;
                                Globals.showContinueNo = respdata.data.showCONTNO;
                                Globals.registerPremise = respdata.data.premiseID;
                                Globals.trialEndDate = Globals.ValidateString(respdata.data.trialEnd.ToString());
                                Globals.tdresp = Globals.ValidateString(respdata.data.message.ToString());
                                Globals.subscription = Globals.ValidateString(respdata.data.subscription);
                                Globals.subEndDate = Globals.ValidateString(respdata.data.subEnd);
                                Globals.showHelpText = Globals.ValidateString(respdata.data.botMSG);
                            }
                        }
                        // When the IP is unchanged and communication was already allowed, the pass
                        // ends here. This skips the update-comm-ip call and the spin wait below,
                        // so the IP is rebroadcast only after it changes or after communication
                        // was denied.
                        if (ipaddress.Equals(Globals.currentIP) && isCommsAllowed && Globals.communicationAllowed)
                        {
                            return;
                        }
                        // Both flags are set before the call, so a failed update-comm-ip request
                        // is only logged, and the next pass with the same IP returns early without
                        // retrying.
                        if (isCommsAllowed)
                        {
                            Globals.communicationAllowed = true;
                            Globals.currentIP = ipaddress;
                            try
                            {
                                string resp = Globals.PostApi("desktop/update-comm-ip", Globals.DictToJson(dict)).Result;
                                dynamic respdata = JsonConvert.DeserializeObject(resp);
                                if (respdata.status == "SUCCESS")
                                {
                                    Globals.showQrCode();
                                    RefreshClients(respdata.data.ToString());
                                }
                            }
                            catch (Exception respEx)
                            {
                                Globals.writeLog("BCastIP catch : ", respEx.Message);
                                Console.WriteLine(respEx.ToString());
                            }
                        }
                        else
                        {
                            // Clearing currentIP makes the next allowed pass count as a new IP, so
                            // the broadcast runs again.
                            Globals.communicationAllowed = false;
                            Globals.currentIP = "";
                        }
                        Thread.SpinWait(100000000);
                    }
                    catch (Exception ex)
                    {
                        Globals.writeLog("CheckInternetConn", "ErrorInProcess:" + ex.Message);
                    }

                });
                await Task.Delay(TimeSpan.FromSeconds(Convert.ToDouble(System.Configuration.ConfigurationManager.AppSettings["InternetCheckSeconds"])));
            }
        }
        /// <summary>
        /// Fetches the connected-user list once and passes it to RefreshClients. It does this only
        /// while the clients panel is visible, the window is not minimized, the machine is online
        /// and Globals.qrCodeStr has at least 20 characters.
        /// </summary>
        async Task CheckConnClients(IProgress<string> progress)
        {
            
                await Task.Run(() =>
                {
                    try
                    {
                        if (pnlClients.Visible == false || this.WindowState == FormWindowState.Minimized)
                        {
                            return;
                        }

                        StringDictionary dict = new StringDictionary();
                        dict.Add("machineId", Globals.mId.ToString());
                        dict.Add("deviceId", Globals.desktopId);

                        if (Globals.nlmUser.NLM.IsConnectedToInternet == false || Globals.qrCodeStr.Length < 20)
                        {
                            isBusy = false;
                            return;
                        }

                        Thread.SpinWait(10000000);

                        string resp = Globals.PostApi("desktop/get-connected-user", Globals.DictToJson(dict)).Result;


                        RefreshClients(resp);

                    }
                    catch (Exception ex)
                    {
                        Globals.writeLog("CheckConnClients", "ErrorInProcess:" + ex.Message);
                    }
                });
           
         
        }
        /// <summary>
        /// Loops forever asking the server whether a data-entry request is pending. This runs only
        /// while the clients panel is hidden, which is the opposite case from CheckConnClients.
        /// When a request is pending, it reports the raw reply, runs a standalone sync, and sends
        /// two follow-up notices from a timer.
        /// </summary>
        async Task CheckDataEntry(IProgress<string> progress)
        {
            while (true)
            {
                await Task.Run(() =>
                {
                    string resp = "";
                    try
                    {
                        // Offline, a QR string shorter than 20 characters, or disallowed
                        // communication all clear isBusy and skip this pass.
                        if (Globals.nlmUser.NLM.IsConnectedToInternet == false || Globals.qrCodeStr.Length < 20)
                        {
                            isBusy = false;
                            return;
                        }
                        if (Globals.communicationAllowed == false)
                        {
                            isBusy = false;
                            return;
                        }

                        StringDictionary dict = new StringDictionary();
                        dict.Add("machineId", Globals.mId.ToString());
                        dict.Add("deviceId", Globals.desktopId);

                        if (pnlClients.Visible == true || this.WindowState == FormWindowState.Minimized)
                        {
                            return;
                        }

                        resp = Globals.PostApi("desktop/check-for-data-entry", Globals.DictToJson(dict)).Result;

                        if (resp == null || resp == "")
                        {
                            return;
                        }

                        dynamic respData = JsonConvert.DeserializeObject(resp);
                        // A reply counts as a request only when its status is exactly "TRUE"; any
                        // other value ends the pass without reporting.
                        if (respData.status != "TRUE")
                        {
                            return;
                        }
                        progress.Report(resp);

                        // Sync starts right after the reply is reported, and controls are disabled
                        // while the loop below waits for it.
                        Globals.tsm.InitiateTallySync("STANDALONE", "USERREQUEST");

                        var timer = new System.Windows.Forms.Timer();
                        // The tick stops the timer first, so the two notices (action deleted and a
                        // DATAENTRY history entry with userId 0) are posted once per request.
                        timer.Tick += (sender, e) =>
                        {
                            timer.Stop();

                            Globals.PostApi("desktop/desktop-action-deleted", "{\"data\":{\"machineId\":\"" + Globals.mId + "\",\"isDataEntry\":\"TRUE\"}}");
                            Globals.PostApi("desktop/added-user-history", "{\"data\":{\"userId\":0,\"machineId\":\"" + Globals.mId + "\",\"userName\":\"\",\"ipAddress\":\"" + Globals.myIp() + "\",\"licenseStatus\":\"DATAENTRY\"}}");

                        };

                        timer.Interval = (5000); // Timeout
                        timer.Start();

                        Thread.SpinWait(10000000);

                        disableControls();

                        // Pumps messages and spins until the sync manager reports READY, or until
                        // Globals.tsm becomes null.
                        while (Globals.tsm != null && Globals.tsm.Status != TallySync.StatusO.READY)
                        {
                            Application.DoEvents();
                            Thread.SpinWait(10000000);
                        }

                        enableControls();

                        // When the sync finishes before the 5-second tick, the interval drops to
                        // 100 ms so the notices go out shortly after sync instead of waiting out
                        // the rest of the 5 seconds.
                        if (timer.Enabled == true)
                        {
                            timer.Interval = (100);
                        }
                        // The timer belongs to this thread, so only this thread's message pump
                        // can deliver its tick.
                        while (timer.Enabled)
                        {
                            Application.DoEvents();
                            Thread.Sleep(10);
                        }
                        Thread.SpinWait(100000000);
                    }
                    catch (Exception ex)
                    {
                        // The raw reply is logged with the error so that a failed parse of an
                        // unexpected reply can be traced.
                        Globals.writeLog("CheckDataEntry", "ErrorInProcess: " + resp + "--" + ex.Message);
                    }
                });
                await Task.Delay(TimeSpan.FromSeconds(Convert.ToDouble(System.Configuration.ConfigurationManager.AppSettings["DataCheckSeconds"])));
            }
        }

        /// <summary>
        /// Waits 7 seconds, then polls push-request-status every 3 seconds for the given request
        /// id. It returns "SUCCESS" or "FAIL" when the server reports that result. It returns "" if
        /// Globals.isTallySyncing is already false at the top of a pass, and "FAIL" on any
        /// exception.
        /// </summary>
        async Task<string> CheckCloudSync(long reqId)
        {
            try
            {
                string resp = "";
                Application.DoEvents();
                await Task.Delay(TimeSpan.FromMilliseconds(7 * 1000));
                while (true)
                {
                    Application.DoEvents();
                    if (Globals.isTallySyncing == false)
                    {
                        break;
                    }
                    // While offline, no status request is made, but the loop keeps waiting and
                    // checking the sync flag.
                    if (Globals.nlmUser.NLM.IsConnectedToInternet)
                    {
                        // The id is placed in the JSON unquoted; for example, reqId 42 produces
                        // {"requestId":42}.
                        string post = "{\"requestId\":" + reqId + "}";
                        string statusReply = await Globals.PostApi("desktop/push-request-status", post).ConfigureAwait(false);
                        dynamic respData = JsonConvert.DeserializeObject(statusReply);
                        // The result is read from the data field rather than status; any value
                        // other than SUCCESS or FAILURE keeps polling.
                        if (respData.data == "SUCCESS")
                        {
                            resp = "SUCCESS";
                            break;
                        }
                        else if (respData.data == "FAILURE")
                        {
                            resp = "FAIL";
                            break;
                        }
                    }

                    // This check follows the network call, so if the sync flag clears during that
                    // call and isBusy is false, the result is "FAIL" rather than the "" returned
                    // by the check at the top of the loop.
                    if (Globals.isTallySyncing == false && isBusy == false)
                    {
                        resp = "FAIL"; break;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(3 * 1000));
                }
                return resp;
            }
            catch (Exception ex)
            {
                Globals.writeLog("CheckCloudSync", ex.ToString());
                return "FAIL";
            }
        }

        /// <summary>
        /// On each auto-sync tick, the next-run label moves forward by the configured minutes; for
        /// example, 15 minutes at 10:00 shows 10:15. If a sync is still running, this tick starts
        /// nothing, but the label still advances.
        /// </summary>
        private void tmTallySync_Tick(object sender, EventArgs e)
        {
            nextStartTime = DateTime.Now.AddMinutes(double.Parse(numSyncMin.Value.ToString()));
            lblNextSchedule.Text = nextStartTime.ToShortTimeString();

            if(Globals.isTallySyncing == false)
            {
                StartTallySchedule(true,false, true);
            }
        }

        /// <summary>
        /// Column 3 opens the permissions editor for the row's user and column 4 removes the user.
        /// Cell 1 holds the user id and cell 2 holds the display name; a row index of -1 is the
        /// header and is ignored.
        /// </summary>
        private async void dgvUsers_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == 3 && e.RowIndex >= 0)
            {
                ShowLoadingBox("Loading Permissions");
                Application.DoEvents();
                int userId = int.Parse(dgvUsers.Rows[e.RowIndex].Cells[1].Value.ToString());
                frmPermissions _permissions = new frmPermissions(userId);

                // The main form hides only once the dialog is actually shown, and it is shown
                // again after ShowDialog returns, whatever the result.
                _permissions.Shown += (s,a) => 
                {
                    this.Hide();
                };

                Application.DoEvents();
                ShowLoadingBox("");
                DialogResult res = _permissions.ShowDialog();

                this.Show();

                // Only OK marks the client APPROVED locally and swaps the cell image to the edit
                // icon.
                if (res == DialogResult.OK)
                {
                    Globals.db.ExecuteNonQuery("update clients set status='APPROVED' where client_id = " + userId, false, "");
                    dgvUsers.Rows[e.RowIndex].Cells[3].Value = BrariVia.Properties.Resources.edit_btn;
                    dgvUsers.InvalidateCell(3, e.RowIndex);
                }
            }
            else if (e.ColumnIndex == 4 && e.RowIndex >= 0)
            {
                object userId = dgvUsers.Rows[e.RowIndex].Cells[1].Value;
                // Newlines in the name are replaced with dashes so the confirmation text fits on
                // one line.
                string name = dgvUsers.Rows[e.RowIndex].Cells[2].Value.ToString().Replace("\n", "-");

                // isBusy stays set from the prompt until the end of the removal. During that time
                // the clients refresh button does nothing and CheckCloudSync does not take its
                // "FAIL" exit.
                isBusy = true;
                if (MessageBox.Show("Remove user " + name + ".\nAre you sure?", "Remove User", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk).Equals(DialogResult.OK))
                {
                    ShowLoadingBox("Removing..");
                    var postData = "{\"machineId\": \"" + Globals.mId + "\",\"userId\": \"" + userId + "\",\"block\": \"1\"}";
                    try
                    {
                        string resp = await Globals.PostApi("desktop/block-user", postData).ConfigureAwait(false);
                        dynamic respData = JsonConvert.DeserializeObject(resp);
                        // Local rows are deleted only after the server confirms the block.
                        // Permission rows go first, then the client row.
                        if (respData.status.ToString().ToUpper().Trim().Equals("TRUE"))
                        {
                            Globals.db.ExecuteNonQuery("delete from client_comp_permissions where client_id = " + userId, true, "");
                            Globals.db.ExecuteNonQuery("delete from clients where client_id = " + userId, true, "");

                            RefreshGrid("123");
                            ShowLoadingBox("");
                        }
                        else
                        {
                            ShowLoadingBox("0");
                            MessageBox.Show("We got an error while trying to remove the user " + name + " , Please make sure your internet is connected and try again in some time.", "Block User Failed", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowLoadingBox("0");
                        Globals.writeLog("BlockUserApi", ex.ToString());
                    }
                }
                isBusy = false;
            }
        }

        /// <summary>
        /// Reloads the company list and sets the status picture, its tag (CONNECTED or
        /// DISCONNECTED) and the warning label from whether loading succeeded.
        /// </summary>
        private void btnCompanyRefresh_Click(object sender, EventArgs e)
        {
            isCompanyLoaded = LoadCompany();
            if (isCompanyLoaded == true)
            {
                pboxTallyStatus.Image = BrariVia.Properties.Resources.Green1;
                pboxTallyStatus.Image.Tag = "CONNECTED";
                lblTallyRunning.Visible = false;
            }
            else
            {
                pboxTallyStatus.Image = BrariVia.Properties.Resources.Red;
                pboxTallyStatus.Image.Tag = "DISCONNECTED";
                lblTallyRunning.Visible = true;
            }
        }

        /// <summary>
        /// The button's own text holds the mode: "Edit" unlocks the connection fields and "Save"
        /// validates them, persists them and locks them again. The check is case-insensitive, and
        /// any other text does nothing.
        /// </summary>
        private void btnSettings_Click(object sender, EventArgs e)
        {
            if (btnSettings.Text.ToUpper().Equals("EDIT"))
            {
                pnlSettings.AutoScroll = true;
                txtHost.Enabled = true;
                txtPort.Enabled = true;
                chkAutoSync.Enabled = true;
                if (chkAutoSync.Checked == true)
                {
                    // The minutes box is editable only while auto-sync is checked.
                    numSyncMin.Enabled = true;
                }
                else
                {
                    numSyncMin.Enabled = false;
                }
                btnSettings.Text = "Save";
            }
            else if (btnSettings.Text.ToUpper().Equals("SAVE"))
            {
                // The host needs at least 5 characters, so "localhost" passes. The port needs at
                // least 2 characters, so "9" is rejected; both failures return before anything is
                // saved.
                if (txtHost.Text == "" || txtHost.TextLength < 5)
                {
                    MessageBox.Show("Invalid host address, Please enter Ip Address or localhost here.");
                    return;
                }
                else if (txtPort.Text == "" || txtPort.TextLength < 2)
                {
                    MessageBox.Show("Invalid port number.");
                    return;
                }
                else
                {
                    pnlSettings.AutoScroll = false;
                    btnSettings.Text = "Edit";
                    // Values go to the TALLY section of the settings store and into Globals, so
                    // the next probe uses the new host and port.
                    Globals.settings.SetValue("TALLY", "TallyHost", txtHost.Text);
                    Globals.settings.SetValue("TALLY", "TallyPort", txtPort.Text);
                    Globals.settings.SetValue("TALLY", "SyncMinutes", numSyncMin.Value);
                    Globals.settings.SetValue("TALLY", "AutoSync", chkAutoSync.Checked);
                    Globals.TallyHost = txtHost.Text;
                    Globals.TallyPort = txtPort.Text;
                    Globals.syncMinutes = Convert.ToInt32(numSyncMin.Value);
                    Globals.autosync = chkAutoSync.Checked;
                    txtHost.Enabled = false;
                    txtPort.Enabled = false;
                    numSyncMin.Enabled = false;
                    chkAutoSync.Enabled = false;
                }

                // Reached only after a successful save. Auto-sync converts minutes to milliseconds
                // (15 gives 900000 ms), registers the app to run at login and shows the next run
                // time. Manual mode removes the registration and stops both timers.
                if (chkAutoSync.Checked == true)
                {
                    tmTallySync.Interval = (Convert.ToInt32(numSyncMin.Value) * 60 * 1000);
                    tmTallySync.Enabled = true;
                    nextStartTime = DateTime.Now.AddMinutes(double.Parse(numSyncMin.Value.ToString()));
                    lblNextSchedule.Text = nextStartTime.ToShortTimeString();
                    AddApplicationToStartup();
                }
                else
                {
                    lblNextSchedule.Text = "Manual";
                    RemoveApplicationFromStartup();
                    tmTallySync.Enabled = false;
                    tmTallyDelete.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Starts a forced, mandatory update with the skip and remind-later buttons hidden, so the
        /// user can only proceed with the download.
        /// </summary>
        private void lblVerUpdate_Click(object sender, EventArgs e)
        {
            AutoUpdater.ShowSkipButton = false;
            AutoUpdater.ShowRemindLaterButton = false;
            AutoUpdater.UpdateMode = Mode.ForcedDownload;
            AutoUpdater.Mandatory = true;
            AutoUpdater.Start("https://updates.example/AutoUpdate.xml");
        }
        /// <summary>
        /// Flashes a label until its flag clears: the version label every 500 ms while
        /// showVersionUpdate is set, the connection warning every second while
        /// Globals.isTallyConnected is false, and the data-entry label every 500 ms while
        /// showDataEntry is set. Any other name does nothing.
        /// </summary>
        private async void Blink(string eventName)
        {
            if (eventName.Equals("VERSION"))
            {
                while (showVersionUpdate)
                {
                    Application.DoEvents();
                    await Task.Delay(500);
                    lblVerUpdate.ForeColor = (lblVerUpdate.ForeColor == Color.White) ? Color.Red : Color.White;
                }
            }
            else if (eventName.Equals("TALLY"))
            {
                // The warning label is made visible once before flashing; if the connection is
                // already up, the loop below never runs.
                if (Globals.isTallyConnected == false)
                {
                    lblTallyRunning.Visible = true;
                }
                while (Globals.isTallyConnected == false)
                {
                    Application.DoEvents();
                    await Task.Delay(1000);
                    lblTallyRunning.ForeColor = (lblTallyRunning.ForeColor == Color.Red) ? Color.White : Color.Red;
                }
            }
            else if (eventName.Equals("DATAENTRY"))
            {
                while (showDataEntry)
                {
                    Application.DoEvents();
                    await Task.Delay(500);
                    lblDataEntry.ForeColor = (lblDataEntry.ForeColor == Color.Red) ? Color.White : Color.Red;
                }
            }
        }
        
        /// <summary>
        /// The minutes box follows the checkbox, and a toast is shown each time auto-sync is turned
        /// on.
        /// </summary>
        private void chkAutoSync_CheckedChanged(object sender, EventArgs e)
        {
            if (chkAutoSync.Checked == true)
            {
                numSyncMin.Enabled = true;
                Toast.show(this, "Auto Sync", "Autosync only extracts fresh records.", ToastType.Default, ToastDuration.Normal, ToastTheme.Black_and_White, true);
            }
            else
            {
                numSyncMin.Enabled = false;
            }
        }

        /// <summary>
        /// Saves the checked state of each financial-year node to company_finyear, keyed by the
        /// node text and the company id held in the parent node's Tag. The boolean is written into
        /// the SQL as True or False, and single quotes are doubled.
        /// </summary>
        private void tvCompany_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (isCompanyLoaded && e.Action != TreeViewAction.Unknown) //ignore custom checking
            {
                if (e.Node.Parent != null) //child checked
                {
                    // Setting the parent's Checked below raises AfterCheck with an Unknown action,
                    // which the guard above skips, so the parent's own database rows are not
                    // rewritten. The parent ends up checked when any child is checked.
                    Globals.db.ExecuteNonQuery("update company_finyear set selected =  " + e.Node.Checked + "  where name = '" + e.Node.Text.Replace("'", "''") + "' and comp_id = '" + Convert.ToString(e.Node.Parent.Tag).Replace("'", "''") + "'", true, "");
                    //update Parent node check state
                    if (e.Node.Parent.Nodes.Cast<TreeNode>().Any(n => n.Checked == true))
                        e.Node.Parent.Checked = true;
                    else
                        e.Node.Parent.Checked = false;
                }
                else //parent checked
                {
                    // Checking or unchecking a company writes every child year's row with the
                    // parent's state and then sets each child to match. Those child events carry
                    // an Unknown action and are skipped.
                    foreach (TreeNode child in e.Node.Nodes)
                    {
                        Globals.db.ExecuteNonQuery("update company_finyear set selected =  " + e.Node.Checked + "  where name = '" + child.Text.Replace("'", "''") + "' and comp_id = '" + Convert.ToString(e.Node.Tag).Replace("'", "''") + "'", true, "");
                        child.Checked = e.Node.Checked;
                    }
                }
            }
        }
        private void lblQRDownload_Click(object sender, EventArgs e)
        {
            SaveFileDialog savedialog = new SaveFileDialog();
            savedialog.Filter = "JPeg Image|*.jpg|Bitmap Image|*.bmp|Gif Image|*.gif";
            savedialog.Title = "Save QR Code Image File";
            savedialog.FileName = "BrariVia_QRCODE";
            savedialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            DialogResult result = savedialog.ShowDialog();

            // FilterIndex is 1-based and follows the filter order: 1 is JPEG, 2 is BMP and 3 is
            // GIF.
            if (result == DialogResult.OK && savedialog.FileName != "")
            {
                // Saves the Image via a FileStream created by the OpenFile method.
                using (System.IO.Stream fs = savedialog.OpenFile())
                {
                    // Saves the Image in the appropriate ImageFormat based upon the
                    // File type selected in the dialog box.
                    switch (savedialog.FilterIndex)
                    {
                        case 1:
                            picQrCode.Image.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                            break;

                        case 2:
                            picQrCode.Image.Save(fs, System.Drawing.Imaging.ImageFormat.Bmp);
                            break;

                        case 3:
                            picQrCode.Image.Save(fs, System.Drawing.Imaging.ImageFormat.Gif);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a value named BrariVia under the current user's Run key. The value holds the
        /// quoted executable path followed by the AUTO argument, so Windows launches the app at
        /// login.
        /// </summary>
        public static void AddApplicationToStartup()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                key.SetValue("BrariVia", "\"" + Application.ExecutablePath + "\" AUTO");
            }
        }

        public static void RemoveApplicationFromStartup()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                // Passing false makes DeleteValue do nothing instead of throwing when the value is
                // not there.
                key.DeleteValue("BrariVia", false);
            }
        }

        /// <summary>
        /// Manually reloads the connected-user list. It does nothing while offline, while isBusy or
        /// a sync is active, or when the QR string has 20 characters or fewer; a 20-character
        /// string therefore passes CheckConnClients but not this check.
        /// </summary>
        private void btnClientsRefresh_Click(object sender, EventArgs e)
        {
            Application.DoEvents();

            if (Globals.nlmUser.NLM.IsConnectedToInternet == false || Globals.qrCodeStr.Length <= 20 || isBusy || Globals.isTallySyncing)
            {
                return;
            }

            string postData = "{\"machineId\": \"" + Globals.mId + "\"}";

            // Running the request inside Task.Run with ConfigureAwait(false) keeps its
            // continuation off the UI context. Blocking on .Result then waits without deadlocking,
            // although the UI is frozen until the reply arrives.
            string resp = Task.Run(async () =>
            {
                return await Globals.PostApi("desktop/get-connected-user", postData).ConfigureAwait(false);
            }).Result;

            RefreshClients(resp);
        }
    }
}
