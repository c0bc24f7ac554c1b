/*
 * Runs one sync of a company's data into the local database, plus the text and number helpers the
 * import steps use. It asks Globals for the last master and transaction alter ids: both zero means
 * a FULL load, otherwise a DELTA that first runs the delete steps for each master table and each
 * selected financial year. Masters are imported next, then transactions year by year, with FULL
 * loads cut into date chunks sized by free memory. A DELTA that leaves isUpdated true ends by
 * copying referenced names into the text columns. Progress is reported as "message,value" strings,
 * and Globals.isTallySyncing is checked to stop early.
 */
using AMS.Profile;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrariVia.TallyWs;

namespace BrariVia.TallyWs
{
    partial class TallyXml
    {
        /// <summary>
        /// Negates purchase amounts and returns text: with isPurchase true, 250 becomes "-250" via
        /// decimal; otherwise the value's own ToString is used unchanged, so amount must convert to
        /// decimal only for purchases.
        /// </summary>
        private object dynamicPurchaseAmount(bool isPurchase, dynamic amount)
        {
            dynamic amt = amount;
            if (isPurchase)
            {
                amt = Convert.ToDecimal(amount) * -1;
            }
            return amt.ToString();
        }

        private double strToDouble(string str)
        {
            double returnD = 0;
            try
            {
                str = str.Replace("(", "").Replace(")", "");
                // Parentheses are dropped, not read as a negative sign, and everything but digits,
                // dot and minus is removed: "(1,234.50)" becomes "1234.50", which gives 1234.5.
                string numString = Regex.Replace(str, "[^0-9.-]", "");
                // A trailing dot is cut only when the first dot is past position 0, so "12."
                // becomes "12", while "." stays as is, fails to parse and yields 0.
                if (numString.IndexOf(".") > 0 && numString.Substring(numString.Length - 1, 1) == ".")
                {
                    numString = numString.Substring(0, numString.Length - 1);
                }
                // Invariant culture makes the dot the decimal separator whatever the machine's
                // locale; empty input gives 0, and text such as "1.2.3" or "--5" throws and is
                // caught as 0.
                returnD = numString == "" ? 0 : double.Parse(numString, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                returnD = 0;
            }
            return returnD;
        }

        /// <summary>
        /// Reads the first column of the row, trims it, doubles single quotes, and removes
        /// backslashes, CRLF pairs and "ñ"; any exception, such as a row with no columns, yields
        /// "".
        /// </summary>
        private string getStr(DataRow dr)
        {
            try
            {
                return dr[0].ToString().Trim().Replace("'", "''").Replace("\\", "").Replace("\r\n", "").Replace("ñ", "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads column 1 of the given row in the named table with the same cleanup as getStr,
        /// except that single quotes are kept as they are; a missing table, row or column yields
        /// "".
        /// </summary>
        private string getStrComp(DataSet ds, string tableName, int index)
        {
            try
            {
                return ds.Tables[tableName].Rows[index][1].ToString().Trim().Replace("\\", "").Replace("\r\n", "").Replace("ñ", "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Strips backslashes and doubles single quotes so the value can sit inside a quoted SQL
        /// literal; null becomes "".
        /// </summary>
        private static string sqlLiteral(string value)
        {
            return (value ?? "").Replace("\\", "").Replace("'", "''");
        }

        /// <summary>
        /// Runs synchronously and returns an already finished task: 1 when the run completes, 0
        /// when it stops early. Early stops come from the sync flag being cleared, a null service
        /// response or too little free memory.
        /// </summary>
        public Task syncTally(string compId, string compName, bool isAutoSync, bool isDelete, bool isUpdate, IProgress<string> progress)
        {
            // Blocks the calling thread for one second before any work starts.
            Task.Delay(1000).Wait();
            int progressValue = 20;
            bool autoVoucher = false;
            string type;
            string compKey = sqlLiteral(compId);

            // Stopped before starting: reports value 0 with an empty message.
            if (!Globals.isTallySyncing)
            {
                progress.Report(",0");
                return Task.FromResult(0);
            }

            if (progress != null)
                progress.Report("," + progressValue);
            // The service call runs on the thread pool and .Result blocks until its JSON arrives;
            // the continuation does not need this thread, so blocking it does not stall the call.
            dynamic response = JsonConvert.DeserializeObject(Task.Run(async () =>
            {
                return await Globals.getMaxAlterId(compId).ConfigureAwait(false);
            }
            ).Result);

            // A null response ends the run with 0 and no further progress report.
            if (response == null)
                return Task.FromResult(0);

            lastAlterIdMaster = response.data.masterId;
            lastAlterIdTransaction = response.data.transactionId;

            isUpdated = false;
            // Zero for both ids means nothing was synced before, so everything is loaded; any
            // nonzero id switches to DELTA, which only passes changes.
            if (lastAlterIdMaster == 0 && lastAlterIdTransaction == 0)
            {
                type = "FULL";
            }
            else
            {
                type = "DELTA";

                // Each delete step gets the master's display name and its local table name, and
                // all of them run before any import.
                p_mst_delete(compId, compName, "Group", "mst_group");
                p_mst_delete(compId, compName, "Ledger", "mst_ledger");
                p_mst_delete(compId, compName, "VoucherType", "mst_vouchertype");
                p_mst_delete(compId, compName, "Unit", "mst_uom");
                p_mst_delete(compId, compName, "Godown", "mst_godown");
                p_mst_delete(compId, compName, "StockGroup", "mst_stock_group");
                p_mst_delete(compId, compName, "StockItem", "mst_stock_item");
                p_mst_delete(compId, compName, "CostCategory", "mst_cost_category");
                p_mst_delete(compId, compName, "CostCentre", "mst_cost_centre");

                // Only years flagged selected, for a company marked inTally, are processed, in id
                // order; the later loop repeats this filter.
                DataTable dtCompanyFinYear = Globals.db.GetDataTable(@"select cf.finyear_id,cf.year_start,cf.year_end from company_finyear cf join company c on cf.comp_id = c.guid where c.guid = '" + compKey + "' and cf.selected = 1 and c.inTally = 1 order by cf.id");
                foreach (DataRow dr in dtCompanyFinYear.Rows)
                {
                    int finyearId = Convert.ToInt32(dr["finyear_id"].ToString());
                    string year_start = dr["year_start"].ToString();
                    string year_end = dr["year_end"].ToString();

                    p_mst_delete_trn(compId, compName, finyearId, year_start, year_end);
                    response = JsonConvert.DeserializeObject(Task.Run(async () => await Globals.getAutoVoucher(compId).ConfigureAwait(false)).Result);
                    if (response == null)
                        return Task.FromResult(0);

                    // A positive count from the service switches on auto vouchers for this year
                    // and sets autoVoucher, which later enables the voucher-number copy.
                    if ((int)response.data > 0)
                    {
                        autoVoucher = true;
                        p_trn_voucher_auto(compId, compName, finyearId, year_start, year_end);
                    }
                }
            }

            progress.Report("," + progressValue);
            // All masters run before any year's transactions. Stock items are absent here because
            // p_mst_stock_item runs per year inside the loop below.
            p_mst_group(compId, compName, type);
            p_mst_ledger(compId, compName, type);
            p_mst_vouchertype(compId, compName, type);
            p_mst_uom(compId, compName, type);
            p_mst_godown(compId, compName, type);
            p_mst_stock_group(compId, compName, type);
            p_mst_cost_category(compId, compName, type);
            p_mst_cost_centre(compId, compName, type);
            p_mst_gst_effective_rate(compId, compName, type);
            p_mst_opening_batch_allocation(compId, compName, type);
            p_mst_opening_bill_allocation(compId, compName, type);

            progressValue += 10;
            progress.Report("," + progressValue);
            DataTable dt = Globals.db.GetDataTable(@"select cf.finyear_id,cf.name,cf.year_start,cf.year_end from company_finyear cf join company c on cf.comp_id = c.guid where c.guid = '" + compKey + "' and cf.selected = 1 and c.inTally = 1 order by cf.id");
            // Sixty percent of the bar is split between the years with integer division; a company
            // with no selected year adds nothing. With 7 years each adds 8, and the bar reaches 86
            // before the final 100.
            int partProgress = 60 / Math.Max(1, dt.Rows.Count);
            foreach (DataRow dr in dt.Rows)
            {
                progress.Report("Status: Extracting Transaction data of " + compName + " - " + dr["name"].ToString() + "," + progressValue);
                int finyearId = Convert.ToInt32(dr["finyear_id"].ToString());
                string year_start = dr["year_start"].ToString();
                string year_end = dr["year_end"].ToString();

                p_trn_ledger_opbal(compId, compName, finyearId, year_start, year_end, type);
                p_trn_closingstock_ledger(compId, compName, finyearId, year_start, year_end, type);
                p_trn_inventory(compId, compName, finyearId, year_start, year_end, type);
                p_trn_cost_centre(compId, compName, finyearId, year_start, year_end, type);
                p_trn_bill(compId, compName, finyearId, year_start, year_end, type);
                p_trn_batch(compId, compName, finyearId, year_start, year_end, type);
                p_mst_stock_item(compId, compName, finyearId, year_start, year_end, type);

                // A DELTA pulls the whole year in one call each for vouchers and accounting rows.
                if (type == "DELTA")
                {
                    p_trn_voucher(compId, compName, finyearId, year_start, year_end, type);
                    p_trn_accounting(compId, compName, finyearId, year_start, year_end, type);
                }
                else
                {
                    // year_start and year_end must be yyyyMMdd strings; any other format throws
                    // here.
                    DateTime startDate = DateTime.ParseExact(year_start, "yyyyMMdd", null);
                    DateTime endDate = DateTime.ParseExact(year_end, "yyyyMMdd", null);
                    DateTime fromDate = startDate;
                    // The loop's own one-day step moves to the day after the previous chunk. With
                    // chunkDays 180 and a year from 20230401 to 20240331, the chunks are
                    // 20230401–20230928, 20230929–20240327 and 20240328–20240331.
                    for (DateTime toDate = startDate.Date; toDate <= endDate.Date; toDate = toDate.AddDays(1))
                    {
                        // Checked before every chunk, so clearing the flag stops a FULL load
                        // within one chunk.
                        if (!Globals.isTallySyncing)
                        {
                            progress.Report(",0");
                            return Task.FromResult(0);
                        }

                        int chunkDays;
                        int availableRam = Globals.getAvailableRAM();
                        Globals.getCurrentCpuUsage();
                        // The chunk size is chosen again for each chunk from the value
                        // getAvailableRAM returns; a value of 100 or less abandons the run.
                        if (availableRam > 1500)
                            chunkDays = 365;
                        else if (availableRam > 1000)
                            chunkDays = 180;
                        else if (availableRam > 700)
                            chunkDays = 90;
                        else if (availableRam > 400)
                            chunkDays = 30;
                        else if (availableRam > 100)
                            chunkDays = 15;
                        else
                        {
                            // Value 101 is reported for this low-memory stop, unlike 0 for a
                            // cancel.
                            progress.Report(",101");
                            return Task.FromResult(0);
                        }

                        // Each chunk covers chunkDays plus one days inclusive, with the last chunk
                        // clamped to the year end.
                        fromDate = toDate;
                        toDate = toDate.AddDays(chunkDays);
                        if (toDate > endDate.Date)
                            toDate = endDate.Date;

                        p_trn_voucher(compId, compName, finyearId, fromDate.ToString("yyyyMMdd"), toDate.ToString("yyyyMMdd"), type);
                        p_trn_accounting(compId, compName, finyearId, fromDate.ToString("yyyyMMdd"), toDate.ToString("yyyyMMdd"), type);
                        // Forces a collection after each chunk, before the next free-memory
                        // reading picks the next chunk size.
                        GC.Collect();
                    }
                }

                // The partProgress steps are added only after a year's work finishes.
                progressValue += partProgress;
                progress.Report("," + progressValue);
            }

            // The name pass runs only for DELTA, and only if isUpdated, cleared near the top, is
            // true by this point.
            if (type.Equals("DELTA") && isUpdated)
            {
                Globals.writeSql("commit");
                // Copies voucher numbers from _vchnumber rows that match on guid, company, machine
                // and year, and runs only when auto vouchers were used.
                if (autoVoucher == true)
                    Globals.writeSql(@"UPDATE trn_voucher as t JOIN _vchnumber as s ON s.guid = t.guid and s.comp_id = t.comp_id and s.machine_id = t.machine_id and s.finyearId = t.finyearId SET t.voucher_number = s.voucher_number where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");

                // Each statement below resolves an underscore guid column into its name column,
                // matching on guid, company and machine. Each one reads only name columns, which
                // none of them write, so their order does not change the results.
                Globals.writeSql(@"UPDATE mst_group as t JOIN mst_group as s ON s.guid = t._parent and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.parent = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE mst_ledger as t JOIN mst_group as s ON s.guid = t._parent and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.parent = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_accounting as t JOIN mst_ledger as s ON s.guid = t._ledger and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.ledger = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_cost_centre as t JOIN mst_ledger as s ON s.guid = t._ledger  and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.ledger = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_bill as t JOIN mst_ledger as s ON s.guid = t._ledger and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.ledger = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");

                Globals.writeSql(@"UPDATE mst_vouchertype as t JOIN mst_vouchertype as s ON s.guid = t._parent and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.parent = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_voucher as t JOIN mst_vouchertype as s ON s.guid = t._voucher_type and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.voucher_type = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");

                Globals.writeSql(@"UPDATE mst_stock_item as t JOIN mst_uom as s ON s.guid = t._uom and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.uom = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");

                Globals.writeSql(@"UPDATE mst_godown as t JOIN mst_godown as s ON s.guid = t._parent and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.parent = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE mst_opening_batch_allocation as t JOIN mst_godown as s ON s.guid = t._godown and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.godown = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_inventory as t JOIN mst_godown as s ON s.guid = t._godown and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.godown = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_batch as t JOIN mst_godown as s ON s.guid = t._godown and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.godown = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                // trn_batch is resolved twice, once for the source godown and once for the
                // destination godown.
                Globals.writeSql(@"UPDATE trn_batch as t JOIN mst_godown as s ON s.guid = t._destination_godown and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.destination_godown = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");

                Globals.writeSql(@"UPDATE mst_stock_group as t JOIN mst_stock_group as s ON s.guid = t._parent and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.parent = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE mst_stock_item as t JOIN mst_stock_group as s ON s.guid = t._parent and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.parent = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_inventory as t JOIN mst_stock_item as s ON s.guid = t._item and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.item = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_batch as t JOIN mst_stock_item as s ON s.guid = t._item and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.item = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");


                // A cost centre's parent is looked up among cost categories, not among other cost
                // centres.
                Globals.writeSql(@"UPDATE mst_cost_centre as t JOIN mst_cost_category as s ON s.guid = t._parent and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.parent = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");
                Globals.writeSql(@"UPDATE trn_cost_centre as t JOIN mst_cost_centre as s ON s.guid = t._costcentre and s.comp_id=t.comp_id and s.machine_id = t.machine_id SET t.costcentre = s.name where t.machine_id = " + Globals.mId + " and t.comp_id='" + compKey + "'");


            }
            // Stamps lastUpdated with the local time on every completed run, FULL or DELTA, even
            // when nothing changed.
            Globals.db.ExecuteNonQuery(@"update company set lastUpdated=datetime('now','localtime') where guid = '" + compKey + "' and machine_id=" + Globals.mId, true, "");

            if (progress != null)
                progress.Report("," + 100);
            return Task.FromResult(1);
        }

        /// <summary>
        /// Yields each date from start to end inclusive with the time part dropped, and nothing
        /// when end is before start.
        /// </summary>
        private static IEnumerable<DateTime> EachCalendarDay(DateTime startDate, DateTime endDate)
        {
            for (DateTime date = startDate.Date; date.Date <= endDate.Date; date = date.AddDays(1))
                yield return date;
        }

        /// <summary>
        /// Steps 15 days from the start and stops at the last step not past the end: 1 January to
        /// 31 January yields the 1st, 16th and 31st.
        /// </summary>
        private static IEnumerable<DateTime> Each15Day(DateTime startDate, DateTime endDate)
        {
            for (DateTime date = startDate.Date; date.Date <= endDate.Date; date = date.AddDays(15))
                yield return date;
        }
    }

}
