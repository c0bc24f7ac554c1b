using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrariVia.TallyWs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariVia.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    [Collection("App")]
    public class RuleTests
    {
        private readonly App app;

        public RuleTests(App app)
        {
            this.app = app;
            app.Ready();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SyncIsFullForAnEmptyCloudAndDeltaWithDeletionListsOtherwise(bool cloudHasData)
        {
            if (!cloudHasData)
            {
                File.Delete(Path.Combine(app.Cloud.State, "machine-" + Globals.mId + ".db"));
            }
            else if (app.MachineDb("select guid from trn_voucher").Rows.Count == 0)
            {
                app.Sync();
            }
            long cloudAlterId = cloudHasData ? Convert.ToInt64(app.MachineDb("select max(cast(alterid as integer)) from trn_voucher").Rows[0][0]) : 0;
            var tally = app.TallyVouchers().Select(v => v.Split('\t')).ToList();

            string[] script = SyncTallyScript();

            string vouchers = string.Join("\n", script.Where(s => s.StartsWith("insert into trn_voucher(")));
            string diff = string.Join("\n", script.Where(s => s.StartsWith("insert into _diff(")));
            foreach (var voucher in tally)
            {
                Assert.Equal(long.Parse(voucher[4]) > cloudAlterId, vouchers.Contains(voucher[0]));
            }
            if (cloudHasData)
            {
                foreach (string table in new[] { "mst_group", "mst_ledger", "mst_vouchertype", "mst_uom", "mst_godown", "mst_stock_group", "mst_stock_item", "mst_cost_category", "mst_cost_centre", "trn_voucher" })
                {
                    Assert.Contains("'" + table + "'", diff);
                }
                Assert.All(tally, voucher => Assert.Contains(voucher[0], diff));
                Assert.Contains(script, s => s.StartsWith("delete from trn_voucher T ") && s.Contains(" from _delete D "));
            }
            else
            {
                Assert.DoesNotContain(script, s => s.Contains("_diff") || s.Contains("_delete"));
            }
        }

        /// <summary>syncTally as the Start button runs it, giving the script it wrote.</summary>
        private static string[] SyncTallyScript()
        {
            Globals.OpenSqlFile();
            Globals.isTallySyncing = true;
            try
            {
                new TallyXml().syncTally(App.CompanyGuid, "Brari Traders", false, false, false, new Progress<string>()).Wait();
            }
            finally
            {
                Globals.isTallySyncing = false;
                Globals.CloseSqlFile();
            }
            string[] script = App.Script(File.ReadAllText(Globals.SqlFileName));
            Globals.OpenSqlFile();   // as a finished sync leaves it
            return script;
        }

        [Theory]
        [InlineData("1,234.50 Dr", 1234.5)]
        [InlineData("(500.00)", 500)]
        [InlineData("-25.5", -25.5)]
        [InlineData("12.", 12)]
        [InlineData("\u20b9 99 Cr", 99)]
        [InlineData("", 0)]
        [InlineData("Nil", 0)]
        [InlineData("1.2.3", 0)]
        public void StrToDoubleKeepsTheNumberOfATallyAmount(string text, double number)
        {
            Assert.Equal(number, (double)App.CallPrivate(new TallyXml(), "strToDouble", text));
        }

        [Fact]
        public void ValuesAreQuotedForTheScript()
        {
            var txl = new TallyXml();
            Assert.Equal("Ravi''s Shop", App.CallPrivate(txl, "sqlText", "Ravi's Shop"));
            Assert.Equal("", App.CallPrivate(txl, "sqlText", new object[] { null }));
            Assert.Equal("C:Tally''s", App.CallPrivate(txl, "sqlLiteral", "C:\\Tally's"));
            Assert.Equal("", App.CallPrivate(txl, "sqlLiteral", new object[] { null }));
            var table = new DataTable();
            table.Columns.Add("v");
            Assert.Equal("O''NeilSons", App.CallPrivate(txl, "getStr", table.Rows.Add("  O'Neil\\Sons \r\n")));
        }

        [Fact]
        public void ApostropheReachesTheCloudAsTallyHasIt()
        {
            app.Sync();   // then only the new voucher goes, as a reply of one record
            string narration = "Asha's order " + Environment.TickCount;
            var voucher = JobTests.Receipt("A-" + Environment.TickCount, "Acme Retail");
            voucher["narration"] = narration;
            Assert.Equal("SUCCESS", new TallyXml().InsertVoucher("Brari Traders", voucher.ToString()));

            Assert.StartsWith("Status : Sync Completed", app.Sync());

            Assert.Contains(narration, App.Column(app.MachineDb("select narration from trn_voucher")));
        }

        [Fact]
        public void CompanyListWithoutDescIsRefused()
        {
            string reply;
            using (var tally = new HttpClient())
            {
                reply = tally.PostAsync($"http://127.0.0.1:{app.Tally.Port}/", new ByteArrayContent(Encoding.Unicode.GetBytes(Envelope.Companies))).Result
                    .Content.ReadAsStringAsync().Result;
            }
            int start = reply.IndexOf("<DESC>"), end = reply.IndexOf("</DESC>") + "</DESC>".Length;
            Assert.True(start > 0 && reply.Contains("Brari Traders"));
            string port = Globals.TallyPort;
            using (var fake = new FakeTally(reply.Remove(start, end - start)))
            {
                Globals.TallyPort = fake.Port.ToString();
                try
                {
                    Assert.False(new TallyXml().getCompanies());
                }
                finally
                {
                    Globals.TallyPort = port;
                }
            }
            Assert.Equal(2, App.Local("select guid from company where inTally=1").Rows.Count);
        }

        /// <summary>A Tally that answers every request with the same text.</summary>
        private class FakeTally : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly int Port = App.FreePort();

            public FakeTally(string reply)
            {
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        try
                        {
                            var context = listener.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes(reply);
                            context.Response.ContentType = "text/xml; charset=utf-8";
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }

            public void Dispose() => listener.Stop();
        }

        [Fact]
        public void TallyLineErrorIsStoredAndReportedAsFail()
        {
            int vouchers = app.TallyVouchers().Count;
            var voucher = JobTests.Receipt("L-" + Environment.TickCount, "No \"Such\" Ledger");
            string id = app.AddEntry(voucher);

            InsertVouchers(id, voucher);

            // Tally's reason; its quotes come doubled (ExecuteXml doubles them for SQL).
            const string fail = "^FAIL,Ledger '+No \"Such\" Ledger'+ does not exist!$";
            Assert.Equal("2", Entry(id).Item1);
            Assert.Matches(fail, Entry(id).Item2);
            var stored = App.Local("select status, status_desc from data_entry where req_type='VOUCHER' and req_id=" + id).Rows[0];
            Assert.Equal("2", stored[0].ToString());
            Assert.Matches(fail, stored[1].ToString());
            Assert.Equal(vouchers, app.TallyVouchers().Count);
        }

        [Fact]
        public void StoredDataEntryStatusIsReplayedWithoutPostingAgain()
        {
            string number = "S-" + Environment.TickCount;
            var voucher = JobTests.Receipt(number, "Acme Retail");
            string id = app.AddEntry(voucher);
            Globals.db.ExecuteNonQuery("insert into data_entry(req_id,req_type,status,status_desc) values (" + id + ",'VOUCHER',2,'FAIL,stored earlier')");

            InsertVouchers(id, voucher);

            Assert.Equal(("2", "FAIL,stored earlier"), Entry(id));
            Assert.DoesNotContain(app.TallyVouchers(), v => v.Split('\t')[3] == number);
        }

        /// <summary>Hands frmMain one voucher as desktop/check-for-data-entry gives it.</summary>
        private void InsertVouchers(string id, JObject voucher)
        {
            voucher["id"] = int.Parse(id);
            var reply = new JObject
            {
                ["status"] = "TRUE",
                ["data"] = new JArray(new JObject
                {
                    ["companyName"] = "Brari Traders", ["invoice"] = new JArray(), ["voucher"] = new JArray(voucher), ["party"] = new JArray(), ["quotation"] = new JArray(),
                }),
            };
            app.Ui(() => app.Call("InsertVouchers", JsonConvert.DeserializeObject(reply.ToString())));
        }

        private (string, string) Entry(string id)
        {
            var row = app.CloudDb("select status, status_desc from entries where id=" + id).Rows[0];
            return (row[0].ToString(), row[1].ToString());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FailedUploadOffersRetry(bool retry)
        {
            // The cloud stand-in cannot keep the upload while a file stands where its uploads/ folder goes.
            string uploads = Path.Combine(app.Cloud.State, "uploads"), kept = uploads + ".kept";
            Directory.CreateDirectory(uploads);
            Directory.Move(uploads, kept);
            File.WriteAllText(uploads, "");
            int before = app.CloudRequests();
            try
            {
                var dialog = app.Answer(f => f is frmGDriveDialog, f =>
                {
                    File.Delete(uploads);
                    Directory.Move(kept, uploads);
                    App.Press(f, retry ? "Retry" : "Cancel");
                    return true;
                }, 120);
                app.Sync(false);
                Assert.True(dialog.Result, "frmGDriveDialog did not open");
                Assert.True(App.WaitFor(() => !Globals.isTallySyncing, 90), "the sync did not end");
            }
            finally
            {
                if (File.Exists(uploads))
                {
                    File.Delete(uploads);
                    Directory.Move(kept, uploads);
                }
            }
            Assert.Equal(before + (retry ? 1 : 0), app.CloudRequests());
            if (retry)
            {
                // (Without one, "Data Sync Failed" can be overwritten by a late progress report.)
                Assert.StartsWith("Status : Sync Completed", app.Text("lblStatus"));
            }
        }

        [Fact]
        public void MalformedUploadReplyIsShownAsAFailureAndANewScriptOpened()
        {
            string api = Globals.ApiServerUrl;
            using (var cloud = new FakeTally("{}"))   // a cloud that answers the upload without a status
            {
                Globals.ApiServerUrl = $"http://127.0.0.1:{cloud.Port}/";
                Globals.isTallySyncing = true;
                try
                {
                    Assert.True(app.Ui(() => app.Main.RecursiveDriveUpload(1, true)).Wait(60000));
                }
                finally
                {
                    Globals.ApiServerUrl = api;
                    Globals.isTallySyncing = false;
                }
            }
            Assert.StartsWith("Status : Data Sync Failed", app.Text("lblStatus"));
            Assert.True(File.Exists(Globals.SqlFileName), "no script was opened for the next sync");
        }

        [Fact]
        public void SyncLoadsTheCompaniesThatTheStartCouldNot()
        {
            // As after a start while Tally was closed.
            typeof(frmMain).GetField("isCompanyLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(app.Main, false);
            Assert.StartsWith("Status : Sync Completed", app.Sync());
        }

        [Fact]
        public void StartAfterStopWaitsForTheStoppedCompany()
        {
            int before = app.CloudRequests();
            app.Sync(false);
            app.Ui(() => { app.Get<Button>("btnStart").PerformClick(); app.Get<Button>("btnStart").PerformClick(); });   // Stop, then Start again
            Assert.True(App.WaitFor(() => app.Text("lblStatus").StartsWith("Status : Sync Completed"), 120), "no sync completed: " + app.Text("lblStatus"));
            Thread.Sleep(3000);   // a second run, had one started, ends too
            Assert.Equal(before + 1, app.CloudRequests());
        }

        [Theory]
        [InlineData("1.2", "9000", "Invalid host address, Please enter Ip Address or localhost here.")]
        [InlineData("localhost", "9", "Invalid port number.")]
        public void ShortHostOrPortIsNotSaved(string host, string port, string message)
        {
            string config = Path.Combine(Globals.appDataPath, "config.xml");
            string before = File.Exists(config) ? File.ReadAllText(config) : "";
            if (app.Text("btnSettings") == "Edit")
            {
                app.Click("btnSettings");
            }
            try
            {
                app.Ui(() => { app.Get<TextBox>("txtHost").Text = host; app.Get<TextBox>("txtPort").Text = port; });
                var box = app.AnswerMessageBox();
                app.Post(() => app.Get<Button>("btnSettings").PerformClick());
                Assert.Equal(message, box.Result);
                Assert.Equal("Save", app.Text("btnSettings"));
                Assert.Equal(before, File.Exists(config) ? File.ReadAllText(config) : "");
            }
            finally
            {
                app.Ui(() => { app.Get<TextBox>("txtHost").Text = Globals.TallyHost; app.Get<TextBox>("txtPort").Text = Globals.TallyPort; });
                app.Click("btnSettings");
                Globals.autosync = true;
            }
        }
    }
}
