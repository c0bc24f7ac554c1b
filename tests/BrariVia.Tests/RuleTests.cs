/*
 * Tests the rules that the Tally sync and the posting jobs depend on: which vouchers a sync writes
 * as a full load or a delta, how amounts and text are parsed and quoted for the SQL script, how
 * Tally errors and malformed replies end up stored and shown, and how the settings and Start
 * buttons behave. Every test shares one App fixture through the "App" collection, so files,
 * database rows and Globals one test changes are seen by the next. Tests that change them put them
 * back in finally blocks. Helpers either run syncTally directly and read back the script it wrote,
 * hand JSON to frmMain's InsertVouchers, or point a Globals port or URL at a FakeTally listener
 * that answers with fixed text.
 */
using System;
using System.Data;
using System.Globalization;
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
        /// <summary>
        /// Shared by every test in the "App" collection, so anything left behind here (cloud files,
        /// Tally data, Globals) carries into later tests.
        /// </summary>
        private readonly App app;

        public RuleTests(App app)
        {
            this.app = app;
            // xUnit builds a new RuleTests for each test, so Ready runs before every one of them.
            app.Ready();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SyncIsFullForAnEmptyCloudAndDeltaWithDeletionListsOtherwise(bool cloudHasData)
        {
            // Removing this machine's cloud database makes the cloud empty, which the test expects
            // to give a full load; otherwise a first sync is run if the cloud has no vouchers yet,
            // so that the delta has something to compare against.
            if (!cloudHasData)
            {
                File.Delete(Path.Combine(app.Cloud.State, "machine-" + Globals.mId + ".db"));
            }
            else if (app.MachineDb("select guid from trn_voucher").Rows.Count == 0)
            {
                app.Sync();
            }
            // The highest alterid already in the cloud, or 0 for an empty cloud so that every
            // Tally voucher counts as new.
            long cloudAlterId = cloudHasData ? Convert.ToInt64(app.MachineDb("select max(cast(alterid as integer)) from trn_voucher").Rows[0][0]) : 0;
            var tally = app.TallyVouchers().Select(v => v.Split('\t')).ToList();

            string[] script = SyncTallyScript();

            string vouchers = string.Join("\n", script.Where(s => s.StartsWith("insert into trn_voucher(")));
            string diff = string.Join("\n", script.Where(s => s.StartsWith("insert into _diff(")));
            foreach (var voucher in tally)
            {
                // A voucher's field 0 appears in the insert lines exactly when its alterid (field
                // 4) is above the cloud's: with a cloud maximum of 120, alterid 121 must be
                // inserted and 120 must not.
                Assert.Equal(long.Parse(voucher[4]) > cloudAlterId, vouchers.Contains(voucher[0]));
            }
            if (cloudHasData)
            {
                // A delta must name every master table and trn_voucher in _diff, and every Tally
                // voucher's key must be listed, not only the changed ones, so rows missing from
                // the list can be found and deleted.
                foreach (string table in new[] { "mst_group", "mst_ledger", "mst_vouchertype", "mst_uom", "mst_godown", "mst_stock_group", "mst_stock_item", "mst_cost_category", "mst_cost_centre", "trn_voucher" })
                {
                    Assert.Contains("'" + table + "'", diff);
                }
                Assert.All(tally, voucher => Assert.Contains(voucher[0], diff));
                // Deletions are applied by joining trn_voucher to _delete.
                Assert.Contains(script, s => s.StartsWith("delete from trn_voucher T ") && s.Contains(" from _delete D "));
            }
            else
            {
                // A full load has nothing to compare, so it writes no _diff or _delete statements.
                Assert.DoesNotContain(script, s => s.Contains("_diff") || s.Contains("_delete"));
            }
        }

        /// <summary>syncTally as the Start button runs it, giving the script it wrote.</summary>
        private static string[] SyncTallyScript()
        {
            // A new script file is opened for syncTally to write into; finally clears the flag and
            // closes it even when the sync throws, and the file is read only after it is closed.
            Globals.OpenSqlFile();
            Globals.isTallySyncing = true;
            try
            {
                // Wait blocks until the sync task ends, and a fault inside it surfaces here as an
                // AggregateException.
                new TallyXml().syncTally(App.CompanyGuid, "Brari Traders", false, false, false, new Progress<string>()).Wait();
            }
            finally
            {
                Globals.isTallySyncing = false;
                Globals.CloseSqlFile();
            }
            // Callers pick statements out of the returned lines by their prefix.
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
            // strToDouble is private, so it is reached by reflection. Grouping commas, Dr/Cr and a
            // currency sign are dropped, parentheses give the plain (not negated) value, a
            // trailing dot is accepted, and empty text, "Nil" or two dots give 0.
            Assert.Equal(number, (double)App.CallPrivate(new TallyXml(), "strToDouble", text));
        }

        [Fact]
        public void ValuesAreQuotedForTheScript()
        {
            var txl = new TallyXml();
            // Single quotes are doubled for an SQL string literal, and null becomes an empty
            // string.
            Assert.Equal("Ravi''s Shop", App.CallPrivate(txl, "sqlText", "Ravi's Shop"));
            Assert.Equal("", App.CallPrivate(txl, "sqlText", new object[] { null }));
            // sqlLiteral also drops backslashes: "C:\Tally's" loses its "\" and then has its quote
            // doubled.
            Assert.Equal("C:Tally''s", App.CallPrivate(txl, "sqlLiteral", "C:\\Tally's"));
            Assert.Equal("", App.CallPrivate(txl, "sqlLiteral", new object[] { null }));
            var table = new DataTable();
            table.Columns.Add("v");
            // getStr trims the spaces and the line break, removes the backslash and doubles the
            // quote of the row's value.
            Assert.Equal("O''NeilSons", App.CallPrivate(txl, "getStr", table.Rows.Add("  O'Neil\\Sons \r\n")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QuotesAndAmpersandsReachTheCloudAsTallyHasThem(bool full)
        {
            // A delta sends each new record as a reply of one record; a full load sends all in one reply.
            if (full)
            {
                // An empty cloud makes this run a full load.
                File.Delete(Path.Combine(app.Cloud.State, "machine-" + Globals.mId + ".db"));
            }
            else
            {
                // Syncing first leaves the cloud up to date, so the next sync is a delta.
                app.Sync();
            }
            // The tick suffix makes the names new on each run, so the checks below cannot match
            // rows an earlier run left; the quotes and ampersands must pass both the XML sent to
            // Tally and the SQL sent to the cloud.
            string tick = Environment.TickCount.ToString(), party = "D'Souza & Sons " + tick, narration = "Asha's order " + tick;
            var record = new JObject { ["partyName"] = party, ["address"] = "2 Church St", ["address1"] = "", ["address2"] = "", ["email"] = "",
                ["mobileNo"] = "", ["state"] = "Karnataka", ["pincode"] = "560001", ["country"] = "India", ["gstNumber"] = null };   // unregistered
            // The party is created in Tally first, so the voucher can name it as its ledger.
            Assert.Equal("SUCCESS", new TallyXml().InsertParty("Brari Traders", record.ToString()));
            var voucher = JobTests.Receipt("A'" + tick, party);
            voucher["narration"] = narration;
            Assert.Equal("SUCCESS", new TallyXml().InsertVoucher("Brari Traders", voucher.ToString()));
            // A company address and data folder with quotes and backslashes, checked in the cloud
            // only after a full load.
            string address = "D'Souza Lane, Jayanagar", folder = "C:\\Users\\D'Souza\\TallyPrime\\Data\\10000";
            // The previous address and folder are kept and written back in finally, even if the
            // sync fails.
            var kept = SetTallyCompany(address, folder);
            try
            {
                Assert.StartsWith("Status : Sync Completed", app.Sync());
            }
            finally
            {
                SetTallyCompany(kept.Item1, kept.Item2);
            }

            Assert.Contains(party, App.Column(app.MachineDb("select name from mst_ledger")));
            Assert.Contains(party, App.Column(app.MachineDb("select ledger from trn_accounting")));
            // The voucher number's quote is doubled here only to fit this query's own literal.
            var stored = app.MachineDb("select narration, party_name from trn_voucher where voucher_number='A''" + tick + "'").Rows;
            Assert.Equal(new object[] { narration, party }, stored.Cast<DataRow>().Single().ItemArray);
            if (full)
            {
                Assert.Equal(new object[] { address, folder }, app.MachineDb("select address1, destination from company where guid='" + App.CompanyGuid + "'").Rows[0].ItemArray);
            }
        }

        /// <summary>Sets the current company's first address line and data folder in the Tally stand-in; gives the old ones.</summary>
        private (string, string) SetTallyCompany(string address, string folder)
        {
            // Works on the first entry of tally_data.json and on only the first line of its
            // address.
            string file = Path.Combine(app.Tally.State, "tally_data.json");
            var data = JArray.Parse(File.ReadAllText(file));
            var company = data[0]["company"];
            var old = ((string)company["address"][0], (string)company["destination"]);
            company["address"][0] = address;
            company["destination"] = folder;
            // The new text goes to a side file that File.Replace then swaps in, so a request that
            // reads the file meanwhile sees the old or the new text, not a partly written one.
            File.WriteAllText(file + ".test", data.ToString());
            File.Replace(file + ".test", file, null);   // the stand-in reads it on every request
            return old;
        }

        [Fact]
        public void InvoiceAndQuotationWithMarkupInTheirTextReachTally()
        {
            string tick = Environment.TickCount.ToString();
            // The invoice's tax line names its ledger under "name", and the quotation's under
            // "ledgerName"; both carry &, <, > and double quotes in their narration and item text.
            Assert.Equal("SUCCESS", new TallyXml().InsertInvoice("Brari Traders", Invoice("Sales", "I-" + tick, "name").ToString()));
            Assert.Equal("SUCCESS", new TallyXml().InsertQuotation("Brari Traders", Invoice("Quotation", "Q-" + tick, "ledgerName").ToString()));
            // Field 3 of each Tally voucher line is its voucher number.
            var numbers = app.TallyVouchers().Select(v => v.Split('\t')[3]).ToList();
            Assert.Contains("I-" + tick, numbers);
            Assert.Contains("Q-" + tick, numbers);
        }

        /// <summary>An invoice or quotation as the phone sends it (its tax lines name their ledger by taxKey).</summary>
        private static JObject Invoice(string type, string number, string taxKey) => new JObject
        {
            ["id"] = 0, ["voucherType"] = type, ["invoiceDate"] = "20240410", ["ledgerName"] = "Acme Retail", ["address"] = "14 MG Road", ["state"] = "Karnataka",
            ["country"] = "India", ["gstin"] = "", ["voucherNumber"] = number, ["narration"] = "Tea & <snacks>", ["finalTotal"] = "118", ["isOptional"] = "No",
            ["salesLedger"] = "Sales Account", ["total"] = "100", ["logistics"] = new JArray(),
            ["items"] = new JArray(new JObject { ["itemDesc"] = "9W \"warm\" & <bright>", ["name"] = "LED Bulb 9W", ["amount"] = "100", ["stockPcs"] = "1", ["rate"] = "100" }),
            ["tax"] = new JArray(new JObject { [taxKey] = "Output IGST", ["taxRate"] = "18", ["amount"] = "18" }),
        };

        [Fact]
        public void SyncOfACompanyWithNoYearTickedEndsAndWritesItsTime()
        {
            // Each year's selected flag is kept so that finally can restore it row by row.
            var years = App.Local("select id, selected from company_finyear where comp_id='" + App.CompanyGuid + "'").Rows.Cast<DataRow>().ToList();
            // With no year ticked, the sync must still run to its end and write the company's
            // lastUpdated.
            Globals.db.ExecuteNonQuery("update company_finyear set selected=0 where comp_id='" + App.CompanyGuid + "'");
            try
            {
                Assert.Contains(SyncTallyScript(), s => s.StartsWith("update company set lastUpdated="));
            }
            finally
            {
                years.ForEach(y => Globals.db.ExecuteNonQuery("update company_finyear set selected=" + y["selected"] + " where id=" + y["id"]));
            }
        }

        [Fact]
        public void AmountsGoIntoTheScriptWithADotUnderACommaCulture()
        {
            File.Delete(Path.Combine(app.Cloud.State, "machine-" + Globals.mId + ".db"));   // a full load, with every amount
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so an amount formatted by the current culture
            // would read "337,5" and split the comma-separated values of its insert.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            string[] script;
            try
            {
                script = SyncTallyScript();
            }
            finally
            {
                // Restored before the asserts, so a failing assert cannot leave later tests under
                // de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // Brari Traders' sale 3 charges 337.50 of Output CGST; its Cash ledger opens at -25000.00.
            Assert.Contains(",337.5,337.5,", string.Join("\n", script.Where(s => s.StartsWith("insert into trn_accounting("))));
            // A negative opening balance keeps its sign and loses its trailing zeros.
            Assert.Contains(",-25000,", string.Join("\n", script.Where(s => s.StartsWith("insert into mst_ledger("))));
        }

        [Fact]
        public void CompanyListWithoutDescIsRefused()
        {
            string reply;
            using (var tally = new HttpClient())
            {
                // The Companies envelope is sent as UTF-16 to the Tally the fixture runs, giving a
                // genuine company list to cut down.
                reply = tally.PostAsync($"http://127.0.0.1:{app.Tally.Port}/", new ByteArrayContent(Encoding.Unicode.GetBytes(Envelope.Companies))).Result
                    .Content.ReadAsStringAsync().Result;
            }
            // end points past the closing tag, so Remove drops the whole DESC element; start > 0
            // proves that the element was there.
            int start = reply.IndexOf("<DESC>"), end = reply.IndexOf("</DESC>") + "</DESC>".Length;
            Assert.True(start > 0 && reply.Contains("Brari Traders"));
            string port = Globals.TallyPort;
            // FakeTally answers getCompanies with the list minus DESC, and the real port is put
            // back in finally.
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
            // The refused list leaves the stored companies as they were, still two of them marked
            // inTally.
            Assert.Equal(2, App.Local("select guid from company where inTally=1").Rows.Count);
        }

        /// <summary>A Tally that answers every request with the same text.</summary>
        private class FakeTally : IDisposable
        {
            /// <summary>
            /// Started in the constructor and stopped by Dispose, which ends the serving loop.
            /// </summary>
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Taken when the object is built, so the prefix below and callers use the same port.
            /// </summary>
            public readonly int Port = App.FreePort();

            public FakeTally(string reply)
            {
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                listener.Start();
                Task.Run(() =>
                {
                    // GetContext blocks until a request comes; after Stop it throws, the catch
                    // swallows that, and IsListening being false ends the loop. Any other failure
                    // is swallowed too, so one bad request does not stop the listener.
                    while (listener.IsListening)
                    {
                        try
                        {
                            var context = listener.GetContext();
                            // The same text is sent for every request, whatever its path or body.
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
            // The count before the post proves that the failed voucher added nothing to Tally.
            int vouchers = app.TallyVouchers().Count;
            // The ledger does not exist in Tally, and its double quotes must come back unchanged
            // in Tally's message.
            var voucher = JobTests.Receipt("L-" + Environment.TickCount, "No \"Such\" Ledger");
            // AddEntry gives the cloud entry id that the voucher's result is written back to.
            string id = app.AddEntry(voucher);

            InsertVouchers(id, voucher);

            // Tally's reason, its quotes as Tally gives them.
            const string fail = "^FAIL,Ledger 'No \"Such\" Ledger' does not exist!$";
            // Status "2" with the FAIL text must land both in the cloud entry and in the local
            // data_entry row.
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
            // A data_entry row already stored for this id makes InsertVouchers report that status
            // instead of posting.
            Globals.db.ExecuteNonQuery("insert into data_entry(req_id,req_type,status,status_desc) values (" + id + ",'VOUCHER',2,'FAIL,stored earlier')");

            InsertVouchers(id, voucher);

            Assert.Equal(("2", "FAIL,stored earlier"), Entry(id));
            // The replayed voucher must never have reached Tally.
            Assert.DoesNotContain(app.TallyVouchers(), v => v.Split('\t')[3] == number);
        }

        /// <summary>Hands frmMain one voucher as desktop/check-for-data-entry gives it.</summary>
        private void InsertVouchers(string id, JObject voucher)
        {
            // The id ties the voucher to its cloud entry and to the data_entry row.
            voucher["id"] = int.Parse(id);
            var reply = new JObject
            {
                ["status"] = "TRUE",
                ["data"] = new JArray(new JObject
                {
                    ["companyName"] = "Brari Traders", ["invoice"] = new JArray(), ["voucher"] = new JArray(voucher), ["party"] = new JArray(), ["quotation"] = new JArray(),
                }),
            };
            // Runs on the form's thread through app.Ui; the reply is passed as the JToken tree
            // JsonConvert gives, not as a JObject.
            app.Ui(() => app.Call("InsertVouchers", JsonConvert.DeserializeObject(reply.ToString())));
        }

        private (string, string) Entry(string id)
        {
            // Reads the status and description stored for one cloud entry.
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
            // CreateDirectory makes sure the folder exists before it is moved aside and a file is
            // put at its path.
            Directory.CreateDirectory(uploads);
            Directory.Move(uploads, kept);
            File.WriteAllText(uploads, "");
            // Counts the cloud requests so far, so that a retry must add one and a cancel none.
            int before = app.CloudRequests();
            try
            {
                // The handler first puts the folder back so that a retry can succeed, then presses
                // Retry or Cancel.
                var dialog = app.Answer(f => f is frmUploadRetryDialog, f =>
                {
                    File.Delete(uploads);
                    Directory.Move(kept, uploads);
                    App.Press(f, retry ? "Retry" : "Cancel");
                    return true;
                }, 120);
                // The dialog opens while this sync is stopped on the failed upload.
                app.Sync(false);
                Assert.True(dialog.Result, "frmUploadRetryDialog did not open");
                // The sync must also end after a Cancel, clearing isTallySyncing.
                Assert.True(App.WaitFor(() => !Globals.isTallySyncing, 90), "the sync did not end");
            }
            finally
            {
                // The file is still there only if the dialog never opened, so the folder is
                // restored here.
                if (File.Exists(uploads))
                {
                    File.Delete(uploads);
                    Directory.Move(kept, uploads);
                }
            }
            // A retry sends exactly one more request to the cloud, and a cancel sends none.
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
            // Kept so that the real server address is put back in finally, even if the upload
            // hangs.
            string api = Globals.ApiServerUrl;
            using (var cloud = new FakeTally("{}"))   // a cloud that answers the upload without a status
            {
                Globals.ApiServerUrl = $"http://127.0.0.1:{cloud.Port}/";
                Globals.isTallySyncing = true;
                try
                {
                    // Waits up to 60 seconds for the upload to end on the form's thread.
                    Assert.True(app.Ui(() => app.Main.RecursiveCloudUpload(1, true)).Wait(60000));
                }
                finally
                {
                    Globals.ApiServerUrl = api;
                    Globals.isTallySyncing = false;
                }
            }
            Assert.StartsWith("Status : Data Sync Failed", app.Text("lblStatus"));
            // After the failure a new script file must exist, ready for the next sync to write
            // into.
            Assert.True(File.Exists(Globals.SqlFileName), "no script was opened for the next sync");
        }

        [Fact]
        public void SyncLoadsTheCompaniesThatTheStartCouldNot()
        {
            // As after a start while Tally was closed.
            typeof(frmMain).GetField("isCompanyLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(app.Main, false);
            // With isCompanyLoaded cleared, the sync must load the companies itself before it
            // completes.
            Assert.StartsWith("Status : Sync Completed", app.Sync());
        }

        [Fact]
        public void StartAfterStopWaitsForTheStoppedCompany()
        {
            // Only one sync's upload may reach the cloud.
            int before = app.CloudRequests();
            app.Sync(false);
            // Both clicks are queued in one call, so the Start comes right after the Stop.
            app.Ui(() => { app.Get<Button>("btnStart").PerformClick(); app.Get<Button>("btnStart").PerformClick(); });   // Stop, then Start again
            Assert.True(App.WaitFor(() => app.Text("lblStatus").StartsWith("Status : Sync Completed"), 120), "no sync completed: " + app.Text("lblStatus"));
            Thread.Sleep(3000);   // a second run, had one started, ends too
            // The stopped run and the restarted one together make a single upload.
            Assert.Equal(before + 1, app.CloudRequests());
        }

        [Theory]
        [InlineData("1.2", "9000", "Invalid host address, Please enter Ip Address or localhost here.")]
        [InlineData("localhost", "9", "Invalid port number.")]
        public void ShortHostOrPortIsNotSaved(string host, string port, string message)
        {
            // The config file's text before the test, to show that nothing was saved.
            string config = Path.Combine(Globals.appDataPath, "config.xml");
            string before = File.Exists(config) ? File.ReadAllText(config) : "";
            // In "Edit" mode the first click opens the fields for editing, so the test starts from
            // "Save".
            if (app.Text("btnSettings") == "Edit")
            {
                app.Click("btnSettings");
            }
            try
            {
                app.Ui(() => { app.Get<TextBox>("txtHost").Text = host; app.Get<TextBox>("txtPort").Text = port; });
                // The message box is awaited before the click is posted, since it is modal and
                // would block a call made through app.Ui.
                var box = app.AnswerMessageBox();
                app.Post(() => app.Get<Button>("btnSettings").PerformClick());
                Assert.Equal(message, box.Result);
                // Still in "Save" mode with an unchanged config, so the bad host or port was
                // refused.
                Assert.Equal("Save", app.Text("btnSettings"));
                Assert.Equal(before, File.Exists(config) ? File.ReadAllText(config) : "");
            }
            finally
            {
                // The current host and port are saved again and autosync is switched back on for
                // the tests that follow.
                app.Ui(() => { app.Get<TextBox>("txtHost").Text = Globals.TallyHost; app.Get<TextBox>("txtPort").Text = Globals.TallyPort; });
                app.Click("btnSettings");
                Globals.autosync = true;
            }
        }
    }
}
