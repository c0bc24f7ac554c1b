/*
 * Runs the main form's background status loops and its cloud upload. Three endless loops each
 * report a value through an IProgress callback, then wait an interval read in seconds from app
 * settings: internet connectivity, the Tally connection, and the connected user fetched from the
 * API. The Tally and user checks are skipped while Globals.isTallySyncing is set, and the user
 * check also waits for isBusy to clear. The upload closes the local SQL file, sends it to the
 * cloud, and either reports failure, offers a retry, or waits for the cloud to confirm the request
 * before deleting and reopening the SQL file.
 */
using AMS.Profile;
using AutoUpdaterDotNET;
using CrashReporterDotNET;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace BrariVia
{
    public partial class frmMain : Form
    {
        #region Timer Related Code Starts Here

        private async Task PeriodicInternetCheck(IProgress<bool> progress)
        {
            // The loop never exits, so the task runs for as long as the form does.
            while (true)
            {                
                Application.DoEvents();
                progress.Report(Globals.nlmUser.NLM.IsConnectedToInternet);
                // The setting is in seconds, so a value of 5 gives 5 × 1000 = 5000 ms between
                // checks.
                await Task.Delay(TimeSpan.FromMilliseconds(Convert.ToDouble(ConfigurationManager.AppSettings["InternetCheckSeconds"]) * 1000));
            }
        }

        private async Task PeriodicTallyCheck(IProgress<bool> progress)
        {
            while (true)
            {
                // No Tally status is reported during a sync, so the last reported value stays in
                // place until the sync ends.
                if(Globals.isTallySyncing == false)
                    progress.Report(Globals.chk_TallyConn());
                await Task.Delay(TimeSpan.FromMilliseconds(Convert.ToDouble(ConfigurationManager.AppSettings["TallyCheckSeconds"]) * 1000));
            }
        }

        private async Task PeriodicClientCheck(IProgress<string> progress)
        {
            while (true)
            {
                // The API is only queried when the machine is online, the form is not busy and no
                // Tally sync is running.
                if (Globals.nlmUser.NLM.IsConnectedToInternet == true && isBusy==false && Globals.isTallySyncing == false)
                {
                    // Builds the request body by string concatenation, giving for example
                    // {"machineId": "abc"} when Globals.mId is abc.
                    string reqdata = "{\"machineId\": \"" + Globals.mId + "\"}";
                    var response = await Globals.PostApi("desktop/get-connected-user", reqdata).ConfigureAwait(false);
                    progress.Report(response);
                }
                await Task.Delay(TimeSpan.FromMilliseconds(Convert.ToDouble(ConfigurationManager.AppSettings["ClientCheckSeconds"]) * 1000));
            }
        }

        #endregion

        #region Core Functions

        /// <summary>
        /// repeatCount counts attempts; the retry status text appears only when it is above 1.
        /// </summary>
        public async Task RecursiveCloudUpload(int repeatCount, Boolean isAutoSync)
        {
            try
            {
                // The SQL file is closed before the upload, and the garbage collection below waits
                // for finalizers to run before the file is used.
                Globals.CloseSqlFile();

                GC.Collect();
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // All of the upload work, including the later delete and reopen of the SQL file,
                // runs only while a Tally sync is flagged.
                if (Globals.isTallySyncing == true)
                {
                    if (repeatCount > 1)
                        updatePG("Status : Retrying Data Upload.", Color.Black, 25, Color.Black);

                    Application.DoEvents();
                    string resp = Globals.uploadToCloud();

                    dynamic Upload_Resp = JsonConvert.DeserializeObject(resp);

                    // The response status is upper-cased, so "fail" and "Fail" both count as
                    // failure.
                    if (Upload_Resp.status.ToString().ToUpper() == "FAIL")
                    {
                        if (isAutoSync == true)
                        {
                            updatePG("Status : Data Sync Failed, Please ensure internet is connected.", Color.Red, 0, Color.Black);
                        }
                        else
                        {
                            frmUploadRetryDialog frm = new frmUploadRetryDialog
                            {
                                TopLevel = true,
                                TopMost = true
                            };
                            frm.ShowDialog();

                            // Each RETRY starts a nested attempt with repeatCount + 1, so retries
                            // continue for as long as the user keeps choosing RETRY.
                            if (frm.resp.Equals("RETRY"))
                            {
                                await RecursiveCloudUpload((repeatCount + 1), isAutoSync);
                            }
                            else
                            {
                                updatePG("Status : Data Sync Failed, Please ensure internet is connected.", Color.Red, 0, Color.Black);
                            }
                        }
                    }
                    else
                    {
                        if (chkAutoSync.Checked)
                        {
                            lblNextSchedule.Text = nextStartTime.ToShortTimeString();
                        }
                    
                        updatePG("Status : Data sync completed, waiting for confirmation.", Color.Black, 75, Color.Black);

                        // The requestId from the upload response is passed to CheckCloudSync, and
                        // any result other than "SUCCESS" is treated as a failed sync.
                        var respx = await CheckCloudSync(Convert.ToInt64(Upload_Resp.data.requestId));

                        if (respx == "SUCCESS")
                        {

                            Globals.writeLog("Cloud Syncing Success", "Sync Completed - Last synced at - " + DateTime.Now.ToString());


                            updatePG("Status : Sync Completed - Last synced at - " + DateTime.Now.ToString(), Color.Black, 0, Color.Black);
                            this.pgbarStatus1.Value = 0;
                            this.isBusy = false;
                        }
                        else
                        {

                            Globals.writeLog("Cloud Syncing Failed", "Please check internet connection and try again in sometime.");

                            updatePG("Cloud Syncing Failed : Please check internet connection and try again in sometime.", Color.Red, 0, Color.Black);
                            this.isBusy = false;
                        }
                    }
                    // Runs after the success, failure and retry paths alike, so a fresh SQL file
                    // is opened for the next sync.
                    Globals.DeleteSqlFile();
                    Globals.OpenSqlFile();
                }

            }
            catch (Exception ex)
            {
                // An error is shown as a failed sync, and a new SQL file is opened for the next one.
                Globals.writeLog("RecursiveCloudUpload", ex.ToString());
                Globals.OpenSqlFile();
                this.isBusy = false;
                updatePG("Status : Data Sync Failed, Please ensure internet is connected.", Color.Red, 0, Color.Black);
            }
        }

        #endregion


    }
}
