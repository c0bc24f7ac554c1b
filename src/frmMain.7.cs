using AutoUpdaterDotNET;
using DeviceId;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data.SQLite;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrariVia.TallyWs;
using WinFormAnimation;
using ZXing;


namespace BrariVia
{
    public partial class frmMain : Form
    {
        #region "LivePoll"
        async Task LivePoll()
        {
            // Built before the loop so Report posts the handler to the context captured here; when
            // LivePoll starts on the UI thread, the handler can still touch btnSync after
            // ConfigureAwait(false).
            Progress<string> progress = new Progress<string>(data =>
            {
                if (!String.IsNullOrEmpty(data))
                {
                    dynamic blockData = Globals.ParseBlockRespose(data);
                    string blockRequest = Convert.ToString(blockData.block);
                    // The block check runs before any entries are parsed, and a "yes" in any
                    // letter case closes the whole process.
                    if (!String.IsNullOrEmpty(blockRequest) && blockRequest.ToLower() == "yes")
                    {
                        MessageBox.Show(blockData.message.ToString());
                        Environment.Exit(0);
                    }
                    else
                    {
                        dynamic message = Globals.ParseServerResponseXml(data);
                        // Only a positive id on the first entry counts as queued data; otherwise
                        // the button text stays as it was.
                        if (message[0].id > 0)
                        {
                            try
                            {
                                bool result = SyncToTallyFromQueue(message, true);
                                if (result == false)
                                {
                                    btnSync.Text = "Failed. Click to Retry. (" + message.Count + ")";
                                }
                                else
                                {
                                    btnSync.Text = "Sync from " + Convert.ToString(Globals.Company) + " (" + message.Count + ")";
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Time Out - Network Connection Failure", "Issue", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                }

            });
            while (true)
            {
                Application.DoEvents();
                // When any condition fails, this round skips the request and only waits.
                if (Globals.nlmUser.NLM.IsConnectedToInternet && !isBusy && !Globals.isTallySyncing && Globals.isTallyConnected)
                {
                    #region "V2.4"
                    var json = "{\"machineId\": \"" + Globals.mId + "\"}";
                    var responseString = await Globals.PostApi("desktop/get-data-entries", json).ConfigureAwait(false);
                    progress.Report(responseString);
                    #endregion
                }
                // DataCheckSeconds is in seconds, so "30" waits 30000 ms.
                await Task.Delay(TimeSpan.FromMilliseconds((Convert.ToDouble(ConfigurationManager.AppSettings["DataCheckSeconds"])) * 1000));
            }

        }

        #endregion
    }
}
