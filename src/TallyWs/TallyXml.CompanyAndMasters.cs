/*
 * Pulls company settings and master and voucher identifiers from a remote accounting server as
 * XML, and mirrors them into local tables keyed by Globals.mId and a company id. Each method fills
 * a template from Envelope, sends it through ExecuteXml and reads its Result. It then parses the
 * reply with XmlTextReader, XmlDocument or DataSet.ReadXml. The class-level fields strXml,
 * strResp, strSql and isUpdated are shared by every method, so two calls running at once would
 * overwrite each other's request and response. The two delete passes compare remote guid and
 * alterid pairs with local rows through the _diff and _delete tables and remove stale rows, while
 * the p_mst loaders emit insert statements for the records returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Globalization;
using System.Xml;
using System.Windows.Forms;

namespace BrariVia.TallyWs
{
    partial class TallyXml
    {

        /// <summary>
        /// Reads the company's GST registration number from the server and stores it in
        /// company.gst_no for the row matching compId and the current machine. Nothing is written
        /// when the reply is empty or the element is missing or blank.
        /// </summary>
        public void UpdateCompanyGST(string compId,string compName)
        {

            // Stays empty unless a GSTREGNUMBER element with text is found, and that is what gates
            // the update below.
            string gstNo = "";

            try
            {
                strXml = Envelope.GstDetails;
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                // Result waits for the request to finish. If the request throws, strResp still
                // holds the previous call's response, and that older text is what the catch logs.
                strResp = ExecuteXml(strXml).Result;
                // An empty reply or a bare empty envelope leaves nothing to parse, so the stored
                // GST number is left untouched.
                if (strResp == "" || strResp == "<ENVELOPE></ENVELOPE>")
                {
                    return;
                }

                XmlTextReader xmlReader = new XmlTextReader(new StringReader(strResp));
                while (xmlReader.Read())
                {
                    // The name is upper-cased and trimmed before comparing, so GstRegNumber or
                    // gstregnumber also match. Only the first matching element is used because the
                    // scan breaks on it.
                    if (xmlReader.IsStartElement() && xmlReader.Name.ToUpper().Trim().Equals("GSTREGNUMBER"))
                    {
                        // Reading
                        gstNo = xmlReader.ReadString();
                        break;
                    }
                }

                if (gstNo != "")
                {
                    // Single quotes in the number are doubled so the literal stays closed, e.g.
                    // A'B is written as A''B. compId is placed as given.
                    strSql = "update company set gst_no ='" + gstNo.Replace("'", "''") + "' where guid='" + compId + "' and machine_id = " + Globals.mId;
                    Globals.db.ExecuteNonQuery(strSql);
                }

            }
            catch (Exception ex)
            {

                // The raw response is logged ahead of the exception text so the reply that failed
                // can be inspected.
                Globals.writeLog("UpdateCompanyGST", strResp + "\r\n" + ex.ToString());

            }
        }

        /// <summary>
        /// Splits the range from startDate to endDate into consecutive one-year periods starting on
        /// startDate's day and month. It inserts a company_finyear row for each period whose name
        /// is not yet stored for this company and machine. Both dates must be exactly yyyyMMdd:
        /// ParseExact throws FormatException otherwise, and this method has no catch.
        /// </summary>
        public void CreateFinanialYears(string compId,string startDate,string endDate)
        {
            DateTime sDate = DateTime.ParseExact(startDate, "yyyyMMdd", null);
            DateTime eDate = DateTime.ParseExact(endDate, "yyyyMMdd", null);

            DateTime startYear,endYear;
            string yearName;
            int finyearId = 0;

            string str = "";


            // endYear doubles as the loop cursor: the body moves it to the last day of the current
            // period, and the increment adds one day, landing on the next period's first day.
            // Example: 20230401 to 20250331 gives 2023-04-01..2024-03-31, then
            // 2024-04-01..2025-03-31; the cursor then reaches 2025-04-01, passes eDate, and the
            // loop stops.
            for (endYear = sDate.Date; endYear <= eDate.Date; endYear = endYear.AddDays(1))
            {
                // Captures the period's first day before endYear is moved forward.
                startYear = endYear.Date;
                // AddYears clamps to the month's last day, so a period starting 2024-02-29 ends
                // 2025-02-27 and the next one starts 2025-02-28.
                endYear = endYear.AddYears(1);
                // Adding a year and subtracting a day gives the day before the same date next
                // year, e.g. 2023-04-01 gives 2024-03-31. Each period is a full year, so when
                // endDate falls mid-period the last row still runs past it: an endDate of 20240630
                // still yields 2024-04-01..2025-03-31.
                endYear = endYear.AddDays(-1);

                // The name uses only the two calendar years, e.g. 2023-2024. It is also the
                // existence key below, so two periods spanning the same pair of years count as
                // one.
                yearName = startYear.Year + "-" + endYear.Year;

                // Skips periods already stored under this name for the company and machine, so
                // repeated calls add only the missing years.
                if (Globals.db.GetDataTable("select * from company_finyear where machine_id =" + Globals.mId + " and comp_id = '" + compId + "' and name='" + yearName + "'").Rows.Count == 0)
                {
                    // The next id is one above the company's highest finyear_id on this machine,
                    // scoped the same way as the existence check.
                    finyearId = Globals.db.GetNextId("select max(finyear_id) +1 from company_finyear where machine_id = "+Globals.mId+" and comp_id = '" + compId + "'");
                    // year_start and year_end hold the compact yyyyMMdd form of the same days that
                    // start_date and end_date hold as yyyy-MM-dd. selected starts at 0, and
                    // lastupdated comes from the database's local clock through
                    // datetime('now','localtime').
                    str = "insert into company_finyear(finyear_id,comp_id,machine_id,name,year_start,year_end,start_date,end_date,selected,lastupdated) values ("
                            + finyearId + ",'"+compId+"',"+ Globals.mId +",'" + yearName + "','" + startYear.ToString("yyyyMMdd") + "','" + endYear.ToString("yyyyMMdd") + "','" + startYear.ToString("yyyy-MM-dd") + "','" + endYear.ToString("yyyy-MM-dd") + "',0,datetime('now','localtime'))";

                    // Each insert is issued before the next period's max(finyear_id) lookup, so
                    // consecutive periods get increasing ids.
                    Globals.db.ExecuteNonQuery(str);
                }
            }
        }

        /// <summary>
        /// Asks the server for its currently active company and returns its name and current-year
        /// begin and end through the ref arguments. On failure the error is logged, and the
        /// arguments keep whatever values they had reached. So a caller can get a new name with old
        /// dates if the name parsed but a date node did not.
        /// </summary>
        public void GetActiveCompanyDetails(ref string compName, ref string startDate, ref string endDate)
        {
            try
            {
                // The ActiveCompany request has no placeholders and is sent as it is.
                strXml = Envelope.ActiveCompany;

                strResp = ExecuteXml(strXml).Result;

                XmlDocument doc = new XmlDocument();
                // LoadXml throws on an empty or malformed reply, and the catch turns that into a
                // log entry with all three arguments unchanged.
                doc.LoadXml(strResp);

                // Takes only the first COMPANY node on this absolute path. If there is none,
                // companyNode is null, the next line throws NullReferenceException, and that is
                // logged.
                XmlNode companyNode = doc.SelectSingleNode("/ENVELOPE/BODY/DATA/COLLECTION/COMPANY");

                // The company name comes from the NAME attribute, not from a child element.
                compName = companyNode.Attributes["NAME"].Value;

                // Child elements are looked up relative to the company node, and their text is
                // passed back verbatim in whatever date format the server sends.
                startDate = companyNode.SelectSingleNode("_THISYEARBEG").InnerText;
                endDate = companyNode.SelectSingleNode("_THISYEAREND").InnerText;

            }
            catch (Exception ex)
            {

                Globals.writeLog("GetActiveCompanyDetails", strResp + "\r\n" + ex.ToString());

            }
        }

        /// <summary>
        /// Sends a request that sets the named company's period on the server to startDate through
        /// endDate. The reply lands in strResp but is not inspected, so a refusal from the server
        /// does not reach the caller.
        /// </summary>
        public void ChangeDate(string compName, string startDate, string endDate)
        {
            try
            {
                strXml = Envelope.ChangeDate;

                // Only the company name goes through XmlText. The two dates are substituted as
                // given and must already be in the form the template expects.
                strXml = strXml.Replace("$$COMPANY_NAME", XmlText(compName));
                strXml = strXml.Replace("$$FROMDATE", startDate);
                strXml = strXml.Replace("$$TODATE", endDate);

                strResp = ExecuteXml(strXml).Result;

            }
            catch (Exception ex)
            {

                Globals.writeLog("ChangeDate", strResp + "\r\n" + ex.ToString());

            }
        }

        /// <summary>
        /// Reconciles one master table against the server. It fetches every guid and alterid of
        /// collection collType for the company and stages them in _diff. It then marks local rows
        /// that are missing remotely or whose alterid changed in _delete, and deletes the marked
        /// rows along with dependent rows of ledgers and stock items. tableName goes straight into
        /// table names and literals, so it must name a local master table.
        /// </summary>
        public void p_mst_delete(string compId, string compName, string collType, string tableName)
        {
            // Each guid and alterid pair is appended as a tuple to this one multi-row insert, and
            // the trailing comma is trimmed before the insert is issued.
            StringBuilder sqlDiff = new StringBuilder("insert into _diff(machine_id,comp_id,tablename,guid,alterid) values ");

            try
            {

                strXml = Envelope.onlyGuidAlterid;
                // Strips the period filter from the template so the request is not limited by
                // date.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);
                strXml = strXml.Replace("$$COLLTYPE", collType);

                strResp = ExecuteXml(strXml).Result;

                string guid;
                int alterId;
                DataSet ds = new DataSet();

                // ReadXml infers tables from the reply's shape, and the code handles two shapes. A
                // single record comes back as one table whose row 0 holds guid then alterid as
                // columns. Several records come back as one table per field, with row i of each
                // table belonging to the same record. An empty reply throws here and is logged.
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // No table means no records were parsed. Returning here leaves _diff, _delete and
                // tableName unchanged, so nothing is deleted.
                if (ds.Tables.Count < 1)
                {
                    return;
                }

                if (ds.Tables.Count == 1)
                {
                    // Clears this table's staging and mark rows from earlier runs, so the
                    // comparison below sees only the current reply. Both branches issue the same
                    // clearing.
                    Globals.writeSql("delete from _diff where machine_id = "+Globals.mId+" and comp_id='" + compId + "' and tablename='" + tableName + "'");
                    Globals.writeSql("delete from _delete where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and tablename='" + tableName + "'");

                    // In the single-record shape, guid is column 0 and alterid is column 1 of the
                    // one row. A non-numeric alterid makes Convert.ToInt32 throw after the
                    // clearing statements were already issued, which sends the whole pass into the
                    // catch.
                    guid = ds.Tables[0].Rows[0][0].ToString();
                    alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());

                    sqlDiff.Append("("+Globals.mId+",'"+ compId + "','" + tableName + "','" + sqlText(guid) + "'," + alterId + "),");
                }
                else
                {
                    Globals.writeSql("delete from _diff where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and tablename='" + tableName + "'");
                    Globals.writeSql("delete from _delete where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and tablename='" + tableName + "'");

                    // Walks table 0's rows and reads the alterid at the same index from table 1.
                    // If table 1 is shorter, the indexing throws and the catch logs it.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        guid = ds.Tables[0].Rows[i][0].ToString();
                        alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());

                        sqlDiff.Append("("+Globals.mId+",'" + compId + "','" + tableName + "','" + sqlText(guid) + "'," + alterId + "),");
                    }
                }

                // Drops the comma after the last tuple, e.g. "...,(1,'c','t','g2',7)," ends at
                // "...7)".
                sqlDiff.Remove(sqlDiff.Length - 1, 1);
                // The staged pairs must be issued before the two _delete inserts below, because
                // both test against _diff.
                Globals.writeSql(sqlDiff.ToString());

                // First mark: local rows of this company whose guid has no entry in _diff, meaning
                // records the server no longer returns.
                Globals.writeSql("insert into _delete (machine_id,comp_id,tablename,guid) " +
                                        "select machine_id,comp_id,'" + tableName + "',guid from " + tableName + " T where machine_id = " + Globals.mId +" and comp_id = '" + compId + "' and not exists " +
                                        "(select 1 from _diff D where D.machine_id=T.machine_id and D.comp_id=T.comp_id and D.guid=T.guid and D.tablename='" + tableName + "')");

                // Second mark: local rows whose guid is in _diff with a different alterid, meaning
                // records changed remotely since they were stored. A guid whose alterid matches is
                // left in place.
                Globals.writeSql("insert into _delete (machine_id,comp_id,tablename,guid) " +
                                     "select machine_id,comp_id,'" + tableName + "',guid from " + tableName + " T where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and exists " +
                                     "(select 1 from _diff D where D.machine_id=T.machine_id and D.comp_id=T.comp_id " +
                                     "and D.guid=T.guid and D.alterid !=T.alterid and D.tablename='" + tableName + "')");

                // Deletes every row marked by either insert. The _delete rows remain until the
                // next run's clearing step, and the dependent deletes below rely on them.
                Globals.writeSql("delete from " + tableName + " T where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and exists " +
                                    "(select 1 from _delete D where D.machine_id=T.machine_id and D.comp_id=T.comp_id and D.tablename='" + tableName + "' and D.guid=T.guid)");


                // Ledgers and stock items have rows in other tables tied to their guid, and those
                // rows are removed here too. No other tableName value gets dependent cleanup.
                if (tableName.Equals("mst_ledger"))
                {
                    // Opening bill allocations and closing-stock ledger rows refer to the ledger
                    // through their _ledger column, while trn_ledger_opbal is matched on its own
                    // guid column.
                    Globals.writeSql("delete from mst_opening_bill_allocation B where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and exists " +
                                    "(select 1 from _delete D where D.machine_id=B.machine_id and D.comp_id=B.comp_id and D.tablename='" + tableName + "' and D.guid=B._ledger)");

                    Globals.writeSql("delete from trn_closingstock_ledger T where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and exists " +
                                   "(select 1 from _delete D where D.machine_id=T.machine_id and D.comp_id=T.comp_id and D.tablename='" + tableName + "' and D.guid=T._ledger)");

                    Globals.writeSql("delete from trn_ledger_opbal T where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and exists " +
                                        "(select 1 from _delete D where D.machine_id=T.machine_id and D.comp_id=T.comp_id and D.tablename='" + tableName + "' and D.guid=T.guid)");

                }
                else if(tableName.Equals("mst_stock_item"))
                {
                    // GST effective rates and opening batch allocations refer to the stock item
                    // through their _item column.
                    Globals.writeSql("delete from mst_gst_effective_rate G where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and exists " +
                                    "(select 1 from _delete D where D.machine_id=G.machine_id and D.comp_id=G.comp_id and D.tablename='" + tableName + "' and D.guid=G._item)");

                    Globals.writeSql("delete from mst_opening_batch_allocation A where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and exists " +
                                "(select 1 from _delete D where D.machine_id=A.machine_id and D.comp_id=A.comp_id and D.tablename='" + tableName + "' and D.guid=A._item)");

                }

            }
            catch (Exception ex)
            {

                Globals.writeLog("p_mst_delete", strResp + "\r\n" + ex.ToString());

            }
        }

        /// <summary>
        /// Runs the same reconciliation as p_mst_delete for the vouchers of one financial year. The
        /// request is limited to fromDate through toDate, staging and marks are scoped by
        /// finyearId, and marked vouchers are removed from six transaction tables. The table name
        /// is fixed to trn_voucher throughout, so rows of other years are untouched.
        /// </summary>
        public void p_mst_delete_trn(string compId, string compName, int finyearId,string fromDate,string toDate)
        {
            // This insert adds finyearId as a column so staging rows of different years stay
            // apart.
            StringBuilder sqlDiff = new StringBuilder("insert into _diff(machine_id,comp_id,finyearId,tablename,guid,alterid) values ");

            try
            {

                // Unlike the master pass, the date filter stays in the template and is filled with
                // fromDate and toDate.
                strXml = Envelope.onlyGuidAlteridTrn;

                strXml = strXml.Replace("$$COMPANY_NAME", compName);
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);

                strResp = ExecuteXml(strXml).Result;

                string guid;
                int alterId;
                DataSet ds = new DataSet();

                ds.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // The reply shapes are the same as in p_mst_delete. No table returns early with
                // nothing changed, one table holds a single voucher with guid and alterid as
                // columns, and more tables hold one field each with matching row indexes.
                if (ds.Tables.Count < 1)
                {
                    return;
                }
            
                if (ds.Tables.Count == 1)
                {
                    // Clears only this year's staging and marks, leaving other years' rows for
                    // their own runs.
                    Globals.writeSql("delete from _diff where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and tablename='trn_voucher' and finyearId=" + finyearId);
                    Globals.writeSql("delete from _delete where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and tablename='trn_voucher' and finyearId=" + finyearId);

                    guid = ds.Tables[0].Rows[0][0].ToString();
                    alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());

                    sqlDiff.Append("(" + Globals.mId + ",'" + compId + "',"+ finyearId + ",'trn_voucher','" + sqlText(guid) + "'," + alterId + "),");
                }
                else
                {
                    Globals.writeSql("delete from _diff where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and tablename='trn_voucher' and finyearId=" + finyearId);
                    Globals.writeSql("delete from _delete where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and tablename='trn_voucher' and finyearId=" + finyearId);

                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                    
                        guid = ds.Tables[0].Rows[i][0].ToString();
                        // The alterid for row i comes from the second table at the same index. A
                        // non-numeric value throws and ends the pass after the clearing was
                        // issued.
                        alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());

                        sqlDiff.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'trn_voucher','" + sqlText(guid) + "'," + alterId + "),");
                    }
                }

                // Drops the comma after the last tuple.
                sqlDiff.Remove(sqlDiff.Length - 1, 1);
                Globals.writeSql(sqlDiff.ToString());

                // Marks this year's local vouchers absent from the reply, whatever the reason they
                // were left out of the period's results.
                Globals.writeSql("insert into _delete (machine_id,comp_id,finyearId,tablename,guid) " +
                                        "select machine_id,comp_id,finyearId,'trn_voucher',guid from trn_voucher T where machine_id = " + Globals.mId +" and comp_id = '" + compId + "' and finyearid = "+finyearId+" and not exists " +
                                        "(select 1 from _diff D where D.machine_id=T.machine_id and D.comp_id=T.comp_id and D.finyearId=T.finyearId and D.tablename='trn_voucher' and D.guid=T.guid)");


                // Marks vouchers still returned but carrying a changed alterid.
                Globals.writeSql("insert into _delete (machine_id,comp_id,finyearId,tablename,guid) " +
                                     "select machine_id,comp_id,finyearId,'trn_voucher',guid from trn_voucher T where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and finyearid = " + finyearId + " and exists " +
                                     "(select 1 from _diff D where D.machine_id=T.machine_id and D.comp_id=T.comp_id and D.finyearId=T.finyearId and D.tablename='trn_voucher' and D.guid=T.guid and D.alterid !=T.alterid)");

                // Each table's guid column is compared with the marked voucher guids within the
                // same year. Order among these deletes does not matter because they read _delete,
                // which none of them change.
                string[] trnTables = { "trn_voucher","trn_accounting","trn_inventory","trn_cost_centre","trn_bill","trn_batch" };
                foreach (string tbl in trnTables)
                {
                    Globals.writeSql("delete from "+ tbl + " T where machine_id = " + Globals.mId + " and comp_id = '" + compId + "' and finyearid = " + finyearId + " and exists " +
                                        "(select 1 from _delete D where D.machine_id=T.machine_id and D.comp_id=T.comp_id and D.tablename='trn_voucher' and D.guid=T.guid and D.finyearId = T.finyearId)");

                }

            }
            catch (Exception ex)
            {

                Globals.writeLog("p_mst_delete_trn", strResp + "\r\n" + ex.ToString());

            }
        }

        /// <summary>
        /// Loads account groups for the company and issues inserts: one statement for a single
        /// record, or one multi-row statement for several. isUpdated is set when any row is built.
        /// No existing mst_group row is updated or removed here; removing stale copies is left to
        /// p_mst_delete.
        /// </summary>
        public void p_mst_group(string compId, string compName, string syncType)
        {
            try
            {
                // Only the exact string DELTA selects the incremental template, with
                // lastAlterIdMaster substituted into its $$ALTER_ID placeholder. Any other value,
                // including lowercase delta, loads the full collection.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_group_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_group;
                }

                // The period filter is stripped from whichever template was chosen.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);


                strResp = ExecuteXml(strXml).Result;

                string guid, name, parentName, primaryGroup, parent, isReserved, isRevenue, isDeemedPositive, sortPosition;
                int alterId;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // A reply that yields no table returns without issuing SQL or setting isUpdated.
                if (ds.Tables.Count < 1)
                {
                    return;
                }

                // One table means one group, whose ten fields are columns 0 to 9 of row 0: guid,
                // alterid, name, parent, parent name, primary group, revenue flag, deemed-positive
                // flag, reserved flag and sort position. parent fills the parent column and
                // parentName fills _parent.
                if (ds.Tables.Count == 1)
                {
                    guid = ds.Tables[0].Rows[0][0].ToString();
                    alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    name = ds.Tables[0].Rows[0][2].ToString();
                    parent = ds.Tables[0].Rows[0][3].ToString();
                    parentName = ds.Tables[0].Rows[0][4].ToString();
                    primaryGroup = ds.Tables[0].Rows[0][5].ToString();
                    isRevenue = ds.Tables[0].Rows[0][6].ToString();
                    isDeemedPositive = ds.Tables[0].Rows[0][7].ToString();
                    isReserved = ds.Tables[0].Rows[0][8].ToString();
                    sortPosition = ds.Tables[0].Rows[0][9].ToString();

                    // Every text value is escaped by sqlText, and alterId is written unquoted as a
                    // number.
                    strSql = "insert into mst_group(machine_id,comp_id,guid,alterid,name,parent,_parent,primary_group,is_revenue,is_deemedpositive,is_reserved,sort_position) " +
                                "values(" + Globals.mId + ",'" + compId + "','" + sqlText(guid) + "'," + alterId + ",'" + sqlText(name) + "','" + sqlText(parent) + "','" + sqlText(parentName) + "','" + sqlText(primaryGroup) + "','" + sqlText(isRevenue) + "','" + sqlText(isDeemedPositive) + "','" + sqlText(isReserved) + "','" + sqlText(sortPosition) + "')";
                
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    // With several groups, field k of record i is row i of table k, for k from 0
                    // to 9, and all records go into one multi-row insert.
                    StringBuilder sqlGroup = new StringBuilder("insert into mst_group(machine_id,comp_id,guid,alterid,name,parent,_parent,primary_group,is_revenue,is_deemedpositive,is_reserved,sort_position) values ");

                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        guid = getStr(ds.Tables[0].Rows[i]);
                        // The alterid table must have at least as many rows as the guid table.
                        // Otherwise indexing throws, and no insert is issued because the statement
                        // is written only after the loop.
                        alterId = Convert.ToInt32(getStr(ds.Tables[1].Rows[i]));
                        name = getStr(ds.Tables[2].Rows[i]);
                        parent = getStr(ds.Tables[3].Rows[i]);
                        parentName = getStr(ds.Tables[4].Rows[i]);
                        primaryGroup = getStr(ds.Tables[5].Rows[i]);
                        isRevenue = getStr(ds.Tables[6].Rows[i]);
                        isDeemedPositive = getStr(ds.Tables[7].Rows[i]);
                        isReserved = getStr(ds.Tables[8].Rows[i]);
                        sortPosition = getStr(ds.Tables[9].Rows[i]);

                        sqlGroup.Append("(" + Globals.mId + ",'" + compId + "','" + guid + "'," + alterId + ",'" + name + "','" + parent + "','" + parentName + "','" + primaryGroup + "','" + isRevenue + "','" + isDeemedPositive + "','" + isReserved + "','" + sortPosition + "'),");

                        isUpdated = true;

                    }

                    // Drops the comma after the last tuple before the statement is issued.
                    sqlGroup.Remove(sqlGroup.Length - 1, 1);
                    Globals.writeSql(sqlGroup.ToString());

                }

            }
            catch (Exception ex)
            {

                Globals.writeLog("p_mst_group", strResp + "\r\n" + ex.ToString());

            }

        }

        /// <summary>
        /// Loads ledgers the way p_mst_group loads groups, with 29 fields per record. The fields
        /// cover names and parent, flags, opening balance, mailing details, tax identifiers and GST
        /// settings, tax rate and bank details. Opening balance and tax rate are written unquoted
        /// as numbers, and every other value is a quoted text literal.
        /// </summary>
        public void p_mst_ledger(string compId, string compName, string syncType)
        {
            try
            {

                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_ledger_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_ledger;
                }
                // Masters are fetched without the period filter.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                string guid, name, parent, alias, description, mailingName, mailingAddress, mailingState, mailingCountry, mailingPincode, email, mobileNo, itPan,
                        gstn, gstRegistrationType, gstSupplyType, gstDutyHead, isRevenue, isDeemedPositive, parentName, bankAccHName, bankAccNumber,
                        bankIfsc, bankSwift, bankName, bankBranch;
                int alterId;

                // Both numbers go through strToDouble and are written with the invariant culture.
                // The SQL therefore gets a dot as the decimal separator, e.g. 1250.5, even under a
                // comma-decimal locale.
                double openingBalance, taxRate;

                DataSet ds = new DataSet();

                ds.ReadXml(new XmlTextReader(new StringReader(strResp)));
                if (ds.Tables.Count < 1)
                {
                    return;
                }

                // In the single-record shape, the 29 fields are columns 0 to 28 of row 0.
                if (ds.Tables.Count == 1)
                {
                    guid = ds.Tables[0].Rows[0][0].ToString();
                    alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    name = ds.Tables[0].Rows[0][2].ToString();
                    parent = ds.Tables[0].Rows[0][3].ToString();
                    parentName = ds.Tables[0].Rows[0][4].ToString();
                    alias = ds.Tables[0].Rows[0][5].ToString();
                    isRevenue = ds.Tables[0].Rows[0][6].ToString();
                    isDeemedPositive = ds.Tables[0].Rows[0][7].ToString();
                    openingBalance = strToDouble(ds.Tables[0].Rows[0][8].ToString());
                    description = ds.Tables[0].Rows[0][9].ToString();
                    mailingName = ds.Tables[0].Rows[0][10].ToString();
                    mailingAddress = ds.Tables[0].Rows[0][11].ToString();
                    mailingState = ds.Tables[0].Rows[0][12].ToString();
                    mailingCountry = ds.Tables[0].Rows[0][13].ToString();
                    mailingPincode = ds.Tables[0].Rows[0][14].ToString();
                    email = ds.Tables[0].Rows[0][15].ToString();
                    // The mobile number is at position 28, the last field of the reply, though it
                    // is inserted between email and it_pan. Reply positions and column order
                    // therefore have to be kept in step separately when fields change.
                    mobileNo = ds.Tables[0].Rows[0][28].ToString();
                    itPan = ds.Tables[0].Rows[0][16].ToString();
                    gstn = ds.Tables[0].Rows[0][17].ToString();
                    gstRegistrationType = ds.Tables[0].Rows[0][18].ToString();
                    gstSupplyType = ds.Tables[0].Rows[0][19].ToString();
                    gstDutyHead = ds.Tables[0].Rows[0][20].ToString();
                    taxRate = strToDouble(ds.Tables[0].Rows[0][21].ToString());
                    bankAccHName = ds.Tables[0].Rows[0][22].ToString();
                    bankAccNumber = ds.Tables[0].Rows[0][23].ToString();
                    bankIfsc = ds.Tables[0].Rows[0][24].ToString();
                    bankSwift = ds.Tables[0].Rows[0][25].ToString();
                    bankName = ds.Tables[0].Rows[0][26].ToString();
                    bankBranch = ds.Tables[0].Rows[0][27].ToString();

                    // The column list and the values list must stay in the same order. Each text
                    // value is wrapped in quotes after sqlText doubles its inner quotes.
                    strSql = "insert into mst_ledger(machine_id,comp_id,guid,alterid,name,parent,_parent,alias,is_revenue,is_deemedpositive,opening_balance,description,mailing_name,"
                                    + "mailing_address,mailing_state,mailing_country,mailing_pincode,email,mobile_no,it_pan,gstn,gst_registration_type,gst_supply_type,"
                                    + "gst_duty_head,tax_rate,bank_account_holder,bank_account_number,bank_ifsc,bank_swift,bank_name,bank_branch) "
                            + "values(" + Globals.mId + ",'" + compId + "','" + sqlText(guid) + "'," + alterId + ",'" + sqlText(name) + "','" + sqlText(parent) + "','" + sqlText(parentName) + "','" + sqlText(alias) + "','" + sqlText(isRevenue) + "','" + sqlText(isDeemedPositive) + "'," + openingBalance.ToString(CultureInfo.InvariantCulture) + ",'" + sqlText(description) + "','"
                            + sqlText(mailingName) + "','" + sqlText(mailingAddress) + "','" + sqlText(mailingState) + "','" + sqlText(mailingCountry) + "','" + sqlText(mailingPincode) + "','" + sqlText(email) + "','" + sqlText(mobileNo) + "','" + sqlText(itPan) + "','" + sqlText(gstn) + "','" + sqlText(gstRegistrationType) + "','" + sqlText(gstSupplyType) + "',"
                            + "'" + sqlText(gstDutyHead) + "'," + taxRate.ToString(CultureInfo.InvariantCulture) + ",'" + sqlText(bankAccHName) + "','" + sqlText(bankAccNumber) + "','" + sqlText(bankIfsc) + "','" + sqlText(bankSwift) + "','" + sqlText(bankName) + "','" + sqlText(bankBranch) + "')";


                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    // The builder ends in "values" with no space, and each tuple supplies its own
                    // opening parenthesis.
                    StringBuilder sqlLedger = new StringBuilder("insert into mst_ledger(machine_id,comp_id,guid,alterid,name,parent,_parent,alias,is_revenue,is_deemedpositive,opening_balance,description,mailing_name,"
                                    + "mailing_address,mailing_state,mailing_country,mailing_pincode,email,mobile_no,it_pan,gstn,gst_registration_type,gst_supply_type,"
                                    + "gst_duty_head,tax_rate,bank_account_holder,bank_account_number,bank_ifsc,bank_swift,bank_name,bank_branch) values");

                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        guid = ds.Tables[0].Rows[i][0].ToString();
                        // guid reads column 0 of table 0 directly, and alterid reads table 1 at
                        // the same row index. Fields 2 through 28 are read through getStr from
                        // their own tables.
                        alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        name = getStr(ds.Tables[2].Rows[i]);
                        parent = getStr(ds.Tables[3].Rows[i]);
                        parentName = getStr(ds.Tables[4].Rows[i]);
                        alias = getStr(ds.Tables[5].Rows[i]);
                        isRevenue = getStr(ds.Tables[6].Rows[i]);
                        isDeemedPositive = getStr(ds.Tables[7].Rows[i]);
                        openingBalance = strToDouble(getStr(ds.Tables[8].Rows[i]));
                        description = getStr(ds.Tables[9].Rows[i]);
                        mailingName = getStr(ds.Tables[10].Rows[i]);
                        mailingAddress = getStr(ds.Tables[11].Rows[i]);
                        mailingState = getStr(ds.Tables[12].Rows[i]);
                        mailingCountry = getStr(ds.Tables[13].Rows[i]);
                        mailingPincode = getStr(ds.Tables[14].Rows[i]);
                        email = getStr(ds.Tables[15].Rows[i]);
                        // As in the single-record shape, table 28 carries the mobile number.
                        mobileNo = getStr(ds.Tables[28].Rows[i]);
                        itPan = getStr(ds.Tables[16].Rows[i]);
                        gstn = getStr(ds.Tables[17].Rows[i]);
                        gstRegistrationType = getStr(ds.Tables[18].Rows[i]);
                        gstSupplyType = getStr(ds.Tables[19].Rows[i]);
                        gstDutyHead = getStr(ds.Tables[20].Rows[i]);
                        taxRate = strToDouble(getStr(ds.Tables[21].Rows[i]));
                        bankAccHName = getStr(ds.Tables[22].Rows[i]);
                        bankAccNumber = getStr(ds.Tables[23].Rows[i]);
                        bankIfsc = getStr(ds.Tables[24].Rows[i]);
                        bankSwift = getStr(ds.Tables[25].Rows[i]);
                        bankName = getStr(ds.Tables[26].Rows[i]);
                        bankBranch = getStr(ds.Tables[27].Rows[i]);

                        // Numbers again use the invariant culture, and the tuple's value order
                        // matches the builder's column list.
                        sqlLedger.Append("(" + Globals.mId + ",'" + compId + "','" + sqlText(guid) + "'," + alterId + ",'" + name + "','" + parent + "','" + parentName + "','" + alias + "','" + isRevenue + "','" + isDeemedPositive + "'," + openingBalance.ToString(CultureInfo.InvariantCulture) + ",'" + description + "','"
                                                        + mailingName + "','" + mailingAddress + "','" + mailingState + "','" + mailingCountry + "','" + mailingPincode + "','" + email + "','" + mobileNo + "','" + itPan + "','" + gstn + "','" + gstRegistrationType + "','" + gstSupplyType + "',"
                                                        + "'" + gstDutyHead + "'," + taxRate.ToString(CultureInfo.InvariantCulture) + ",'" + bankAccHName + "','" + bankAccNumber + "','" + bankIfsc + "','" + bankSwift + "','" + bankName + "','" + bankBranch + "'),");

                        isUpdated = true;

                    }

                    // Drops the comma after the last tuple.
                    sqlLedger.Remove(sqlLedger.Length - 1, 1);

                    Globals.writeSql(sqlLedger.ToString());

                }

            }
            catch (Exception ex)
            {

                Globals.writeLog("p_mst_ledger", strResp + "\r\n" + ex.ToString());

            }

        }

        /// <summary>
        /// Loads voucher types with eight fields per record: guid, alterid, name, parent, parent
        /// name, numbering method, deemed-positive flag and stock flag. It follows the same
        /// single-table and multi-table shapes as the group loader.
        /// </summary>
        public void p_mst_vouchertype(string compId, string compName, string syncType)
        {
            try
            {

                // Only the exact string DELTA picks the incremental template with
                // lastAlterIdMaster substituted; anything else loads everything.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_vouchertype_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_vouchertype;
                }
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                string guid, name ,parent ,parentName,numberingMethod ,isDeemedPositive ,affectsStock;
                int alterId;

                DataSet ds = new DataSet();

                ds.ReadXml(new XmlTextReader(new StringReader(strResp)));
                if (ds.Tables.Count < 1)
                {
                    return;
                }

                // One table means one voucher type, with its eight fields as columns 0 to 7 of row
                // 0.
                if (ds.Tables.Count == 1)
                {

                    guid = ds.Tables[0].Rows[0][0].ToString();
                    alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    name = ds.Tables[0].Rows[0][2].ToString();
                    parent = ds.Tables[0].Rows[0][3].ToString();
                    parentName = ds.Tables[0].Rows[0][4].ToString();
                    numberingMethod = ds.Tables[0].Rows[0][5].ToString();
                    isDeemedPositive = ds.Tables[0].Rows[0][6].ToString();
                    affectsStock = ds.Tables[0].Rows[0][7].ToString();


                    // parent fills parent and parentName fills _parent, as in the group and ledger
                    // loaders.
                    strSql = "insert into mst_vouchertype(machine_id,comp_id,guid,alterid,name,parent,_parent,numbering_method,is_deemedpositive,affects_stock) "
                            + "values(" + Globals.mId + ",'" + compId + "','" + sqlText(guid) + "'," + alterId + ",'" + sqlText(name) + "','" + sqlText(parent) + "','" + sqlText(parentName) + "','" + sqlText(numberingMethod) + "','" +
                                sqlText(isDeemedPositive) + "','" + sqlText(affectsStock) + "')";

                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {

                    // With several records, field k of record i is row i of table k, and all
                    // records share one insert.
                    StringBuilder sqlVchType = new StringBuilder("insert into mst_vouchertype(machine_id,comp_id,guid,alterid,name,parent,_parent,numbering_method,is_deemedpositive,affects_stock) values");

                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        guid = ds.Tables[0].Rows[i][0].ToString();
                        // A shorter alterid table or a non-numeric value throws before the
                        // statement is issued.
                        alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        name = getStr(ds.Tables[2].Rows[i]);
                        parent = getStr(ds.Tables[3].Rows[i]);
                        parentName = getStr(ds.Tables[4].Rows[i]);
                        numberingMethod = getStr(ds.Tables[5].Rows[i]);
                        isDeemedPositive = getStr(ds.Tables[6].Rows[i]);
                        affectsStock = getStr(ds.Tables[7].Rows[i]);

                        // The comma after the last tuple is removed below.
                        sqlVchType.Append("(" + Globals.mId + ",'" + compId + "','" + sqlText(guid) + "'," + alterId + ",'" + name + "','" + parent + "','" + parentName + "','" + numberingMethod + "','" + isDeemedPositive + "','" + affectsStock + "'),");

                        isUpdated = true;

                    }

                    sqlVchType.Remove(sqlVchType.Length - 1, 1);
                    Globals.writeSql(sqlVchType.ToString());

                }

            }
            catch (Exception ex)
            {

                Globals.writeLog("p_mst_vouchertype", strResp + "\r\n" + ex.ToString());

            }
           
        }

        /// <summary>
        /// Loads units of measure with eight fields per record: guid, alterid, name, formal name,
        /// simple-unit flag, base units, additional units and conversion. Conversion is stored as a
        /// quoted text value, not as a number.
        /// </summary>
        public void p_mst_uom(string compId, string compName, string syncType)
        {
            try
            {
                // Only the exact string DELTA picks the incremental template; any other value
                // loads the full list.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_uom_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_uom;

                }
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                string guid, name, formalName, isSimpleUnit, baseUnits, additionalUnits, conversion;
                int alterId;

                DataSet ds = new DataSet();

                ds.ReadXml(new XmlTextReader(new StringReader(strResp)));
                if (ds.Tables.Count < 1)
                {
                    return;
                }

                // One table means one unit, with its fields as columns 0 to 7 of row 0.
                if (ds.Tables.Count == 1)
                {

                    guid = ds.Tables[0].Rows[0][0].ToString();
                    alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    name = ds.Tables[0].Rows[0][2].ToString();
                    formalName = ds.Tables[0].Rows[0][3].ToString();
                    isSimpleUnit = ds.Tables[0].Rows[0][4].ToString();
                    baseUnits = ds.Tables[0].Rows[0][5].ToString();
                    additionalUnits = ds.Tables[0].Rows[0][6].ToString();
                    conversion = ds.Tables[0].Rows[0][7].ToString();


                    // Each text value is escaped by sqlText, and alterId is written unquoted.
                    strSql = "insert into mst_uom(machine_id,comp_id,guid,alterid,name,formalname,is_simple_unit,base_units,additional_units,conversion) "
                            + "values(" + Globals.mId + ",'" + compId + "','" + sqlText(guid) + "'," + alterId + ",'" + sqlText(name) + "','" + sqlText(formalName) + "','" + sqlText(isSimpleUnit) + "','" + sqlText(baseUnits) + "','" +
                                sqlText(additionalUnits) + "','" + sqlText(conversion) + "')";

                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {

                    // With several units, field k of record i comes from row i of table k.
                    StringBuilder sqlUom = new StringBuilder("insert into mst_uom(machine_id,comp_id,guid,alterid,name,formalname,is_simple_unit,base_units,additional_units,conversion) values");

                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        guid = ds.Tables[0].Rows[i][0].ToString();
                        alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        name = getStr(ds.Tables[2].Rows[i]);
                        formalName = getStr(ds.Tables[3].Rows[i]);
                        isSimpleUnit = getStr(ds.Tables[4].Rows[i]);
                        baseUnits = getStr(ds.Tables[5].Rows[i]);
                        additionalUnits = getStr(ds.Tables[6].Rows[i]);
                        conversion = getStr(ds.Tables[7].Rows[i]);

                        // The trailing comma after the last tuple is removed before the statement
                        // is issued.
                        sqlUom.Append("(" + Globals.mId + ",'" + compId + "','" + sqlText(guid) + "'," + alterId + ",'" + name + "','" + formalName + "','" + isSimpleUnit + "','" + baseUnits + "','" + additionalUnits + "','" + conversion + "'),");

                        isUpdated = true;

                    }

                    sqlUom.Remove(sqlUom.Length - 1, 1);
                    Globals.writeSql(sqlUom.ToString());

                }

            }
            catch (Exception ex)
            {

                Globals.writeLog("p_mst_uom", strResp + "\r\n" + ex.ToString());

            }
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling each single quote, e.g.
        /// it's becomes it''s. Null becomes an empty string, so a missing field is stored as ''
        /// rather than NULL. The caller adds the wrapping quotes.
        /// </summary>
        private static string sqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

    }
}
