/*
 * Starts the form's background work. It arms the sync timer from the auto-sync settings, then
 * launches one-off and periodic checks of the Tally connection, the internet connection and
 * connected clients, plus a data-entry watcher. Each background task reports through a
 * Progress<T>. Its callback updates shared Globals flags and the status images, and runs on the
 * synchronization context captured when the Progress is created. The voucher callback relies on
 * Globals.isTallyConnected, which the Tally callback sets.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AMS.Profile;
using Microsoft.Win32;
using AutoUpdaterDotNET;
using Ionic.Zip;
using CrashReporterDotNET;

namespace BrariVia
{
    public partial class frmMain : Form
    {
        private void EnableSchedulars()
        {
            if (chkAutoSync.Checked)
            {
                // Minutes become milliseconds for the timer, so a setting of 15 gives 15 * 60 *
                // 1000 = 900000.
                tmTallySync.Interval = Convert.ToInt32(numSyncMin.Value) * 60 * 1000;
                tmTallySync.Enabled = true;
                // The shown next run is computed from the current clock, so at 10:00 with 15
                // minutes the label reads 10:15.
                nextStartTime = DateTime.Now.AddMinutes(Convert.ToDouble(numSyncMin.Value));
                lblNextSchedule.Text = nextStartTime.ToShortTimeString();
            }
            else
            {
                tmTallySync.Enabled = false;
            }

            Progress<Boolean> statusTally = new Progress<Boolean>(tallyStatus =>
            {
                if (tallyStatus)
                {
                    Globals.isTallyConnected = true;
                    pboxTallyStatus.Image = BrariVia.Properties.Resources.Green1;
                    pboxTallyStatus.Image.Tag = "CONNECTED";
                    lblTallyRunning.Visible = false;
                    // The company is loaded only once, after a connected report; if LoadCompany
                    // returns false, the flag stays unset and a later connected report tries
                    // again.
                    if (!isCompanyLoaded)
                    {
                        if (LoadCompany())
                        {
                            isCompanyLoaded = true;
                        }
                    }
                }
                else
                {
                    Globals.isTallyConnected = false;
                    pboxTallyStatus.Image = BrariVia.Properties.Resources.Red;
                    pboxTallyStatus.Image.Tag = "DISCONNECTED";
                }

            });
            // One immediate check and one repeating check share the same Progress, so both update
            // the same flag and image.
            Task.Run(() => CheckTallyConn(statusTally));
            Task.Run(() => PeriodicTallyCheck(statusTally));



            Progress<Boolean> statusInternet = new Progress<Boolean>(internetStatus =>
            {
                if (internetStatus)
                {
                    Globals.isInternetConnected = true;
                    pboxInternetStatus.Image = BrariVia.Properties.Resources.Green1;
                    pboxInternetStatus.Image.Tag = "CONNECTED";
                }
                else
                {
                    Globals.isInternetConnected = false;
                    pboxInternetStatus.Image = BrariVia.Properties.Resources.Red;
                    pboxInternetStatus.Image.Tag = "DISCONNECTED";
                }

            });
            Task.Run(() => CheckInternetConn(statusInternet));
            Task.Run(() => PeriodicInternetCheck(statusInternet));


            Progress<string> connClient = new Progress<string>(strClients =>
            {
                RefreshClients(strClients);
            });
            Task.Run(() => CheckConnClients(connClient));
            Task.Run(() => PeriodicClientCheck(connClient));


            Progress<string> dataObj = new Progress<string>(vouchers =>
            {
                try
                {
                    // A null or empty payload is ignored without parsing.
                    if (vouchers != null && vouchers!= "" )
                    {
                        dynamic obj = JsonConvert.DeserializeObject(vouchers);

                        // Vouchers are inserted only when the payload's data array has at least
                        // one entry and Tally was last reported connected; otherwise this payload
                        // is skipped.
                        if (obj.data.Count > 0 && Globals.isTallyConnected) // On detecting data, only then call Insert
                        {
                            InsertVouchers(obj);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Parse or insert failures are logged with the raw payload and not rethrown
                    // from the callback.
                    Globals.writeLog("CheckDataEntry", vouchers + "\n" + ex.ToString());
                }
            });
            // A data entry that reached Tally is synced to the cloud by the window's own sync.
            Globals.tsm = new TallySync(this, () => StartTallySchedule(true, false, true));
            Task.Run(() => CheckDataEntry(dataObj));

        }
    }
}
