/*
 * Pulls master records and opening balances for one company from an XML service and copies them
 * into local SQL tables, with one method per target table. Each method fills a request template
 * from Envelope, narrows it by lastAlterIdMaster for a delta sync or by a date range where it
 * takes one, sends it through ExecuteXml and loads the reply into a DataSet. A reply holding one
 * record is read as a single table by column position. A reply holding several records is read as
 * one table per field, by table index and row number, and becomes one multi-row insert. All
 * methods work through the shared fields strXml, strResp and strSql, set the shared isUpdated flag
 * when they queue a row, and log failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Net.Http;
using BrariVia.Properties;
using System.Data;
using System.Globalization;
using System.Xml;
using Newtonsoft.Json;

using AMS.Profile;
using System.Data.SqlClient;
using System.Data.SQLite;
using NLog;
using DeviceId;
using System.Management;
using Microsoft.Win32;

namespace BrariVia.TallyWs
{
    partial class TallyXml
    {
        /// <summary>
        /// Copies godowns into mst_godown and returns nothing; callers learn that rows were queued
        /// only through isUpdated. Only the exact string "DELTA" picks the delta envelope. Any
        /// other value, including lower-case "delta", fetches the full list. A null syncType throws
        /// inside the try, so it is logged rather than raised.
        /// </summary>
        public void p_mst_godown(string compId, string compName, string syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_godown_delta;
                    // The delta template's $$ALTER_ID placeholder is filled from
                    // lastAlterIdMaster, so that field must hold the last synced master alter id
                    // before this runs. For example, with 1500 stored, the text 1500 replaces
                    // every $$ALTER_ID in the template.
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_godown;
                }
                // Godowns take no period, so the whole SVFROMDATE/SVTODATE element pair is cut out
                // instead of filled. The match is exact, so a template whose tags differ by even a
                // space keeps its literal placeholders.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                // The company name is substituted after the other placeholders, so any
                // placeholder-like text inside the name is left as it is.
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                // .Result blocks the calling thread until the request finishes, and a failed
                // request surfaces here as an AggregateException. strResp is only assigned on
                // success, so the log written by the catch then shows the reply left by the
                // previous call.
                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                // A null XmlResolver stops the reader from fetching external DTDs or entities
                // named in the reply. With no schema supplied, ReadXml infers tables and columns
                // from the element layout.
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                // An empty reply yields no tables, and the method exits without writing anything
                // or touching isUpdated.
                if (ds.Tables.Count < 1) { return; }
                // With exactly one table, the reply is read as a single godown whose fields are
                // columns 0 to 5 of row 0: guid, alterid, name, parent, _parent, address. A table
                // with no rows throws at the first index and is logged.
                if (ds.Tables.Count == 1)
                {
                    string _guid = ds.Tables[0].Rows[0][0].ToString();
                    // Convert.ToInt32 throws on a blank or non-numeric alter id, which drops the
                    // record and sends the reply to the log.
                    int _alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    string _name = ds.Tables[0].Rows[0][2].ToString();
                    string _parent = ds.Tables[0].Rows[0][3].ToString();
                    string _Parent_ = ds.Tables[0].Rows[0][4].ToString();
                    string _address = ds.Tables[0].Rows[0][5].ToString();

                    // Every text value goes through sqlLiteral and is then wrapped in single
                    // quotes, while Globals.mId and the alter id are written as bare numbers. For
                    // example, compId "7", guid "g1" and alter id 42 give a row beginning
                    // (mId,'7','g1',42,...
                    strSql = "insert into mst_godown(machine_id,comp_id,guid,alterid,name,parent,_parent,address) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + sqlLiteral(_name)
                        + "','" + sqlLiteral(_parent) + "','" + sqlLiteral(_Parent_) + "','" + sqlLiteral(_address) + "')";
                    Globals.writeSql(strSql);
                    // This file only ever sets isUpdated to true and never clears it, so the flag
                    // means some sync method queued a write since the caller last reset it.
                    isUpdated = true;
                }
                else
                {
                    // For several godowns, table k holds field k of every record, and all records
                    // are sent as one insert statement built in this builder.
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_godown(machine_id,comp_id,guid,alterid,name,parent,_parent,address) values");
                    // Tables[0] sets the record count, so tables 1 to 5 must have at least as many
                    // rows. Otherwise an IndexOutOfRange aborts the whole batch before anything is
                    // written.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _guid = ds.Tables[0].Rows[i][0].ToString();
                        // The guid and alter id come from column 0 of their tables, while the
                        // remaining fields are extracted from each row by getStr.
                        int _alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        string _name = getStr(ds.Tables[2].Rows[i]);
                        string _parent = getStr(ds.Tables[3].Rows[i]);
                        string _Parent_ = getStr(ds.Tables[4].Rows[i]);
                        string _address = getStr(ds.Tables[5].Rows[i]);

                        // Each record appends a parenthesised value list followed by a comma, in
                        // the same column order as the header placed in the builder.
                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + _name
                        + "','" + _parent + "','" + _Parent_ + "','" + _address + "'),");
                        // The flag is set as each row is queued, so if a later row throws,
                        // isUpdated can be true although the batch never reaches writeSql.
                        isUpdated = true;
                    }
                    // Drops the comma after the last value list. For example,
                    // "values(1,...),(1,...)," becomes "values(1,...),(1,...)".
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    // The batch is written in a single writeSql call, so an exception anywhere in
                    // the loop leaves mst_godown without any of these records.
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // After logging the raw reply and the exception, the error is swallowed, so the
                // caller can move on to the next entity.
                Globals.writeLog("p_mst_godown", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies stock groups into mst_stock_group with the same request, parse and insert flow as
        /// p_mst_godown. It carries five fields per record and has no address column.
        /// </summary>
        public void p_mst_stock_group(string compId, string compName, string syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_stock_group_delta;
                    // As with godowns, only records past lastAlterIdMaster are requested in delta
                    // mode, so that field must be current before the call.
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_stock_group;
                }
                // Stock groups take no period either, so the date element pair is removed from the
                // template.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                // An empty reply ends the method with nothing written.
                if (ds.Tables.Count < 1) { return; }
                // A single stock group comes back as one table whose row 0 holds guid, alterid,
                // name, parent and _parent in columns 0 to 4.
                if (ds.Tables.Count == 1)
                {
                    string _guid = ds.Tables[0].Rows[0][0].ToString();
                    int _alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    string _name = ds.Tables[0].Rows[0][2].ToString();
                    string _parent = ds.Tables[0].Rows[0][3].ToString();
                    string _Parent_ = ds.Tables[0].Rows[0][4].ToString();

                    // The single-record insert escapes each text value with sqlLiteral and leaves
                    // the alter id unquoted.
                    strSql = "insert into mst_stock_group(machine_id,comp_id,guid,alterid,name,parent,_parent) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + sqlLiteral(_name)
                        + "','" + sqlLiteral(_parent) + "','" + sqlLiteral(_Parent_) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_stock_group(machine_id,comp_id,guid,alterid,name,parent,_parent) values");
                    // In the multi-record reply, tables 0 to 4 run in parallel: row i of each
                    // table belongs to the same stock group.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _guid = ds.Tables[0].Rows[i][0].ToString();
                        // A non-numeric alter id in any row throws here and discards the whole
                        // batch, including the rows already appended.
                        int _alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        string _name = getStr(ds.Tables[2].Rows[i]);
                        string _parent = getStr(ds.Tables[3].Rows[i]);
                        string _Parent_ = getStr(ds.Tables[4].Rows[i]);

                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + _name
                        + "','" + _parent + "','" + _Parent_ + "'),");
                        isUpdated = true;
                    }
                    // Removes the trailing comma left by the last appended row before the
                    // statement is sent.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // The reply text goes into the log with the exception so the record that failed
                // parsing can be found.
                Globals.writeLog("p_mst_stock_group", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies stock items into mst_stock_item. This is the only master here that takes a
        /// financial year id and a date range. The dates are substituted into the template instead
        /// of the tag pair being stripped, and finyearId is written into each row as a bare
        /// integer.
        /// </summary>
        public void p_mst_stock_item(string compId, string compName, int finyearId, string fromDate, string toDate, String syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_stock_item_delta;
                    // Delta mode fills $$ALTER_ID from lastAlterIdMaster, the same shared field
                    // the other masters use.
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_stock_item;
                }
                // fromDate and toDate are inserted exactly as given, so callers must already pass
                // them in the format the template expects.
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                if (ds.Tables.Count < 1) { return; }
                // A single stock item arrives as one table with fourteen columns in row 0. Their
                // order is guid, alterid, name, parent, _parent, alias, uom, _uom, three opening
                // figures, then the three GST fields.
                if (ds.Tables.Count == 1)
                {
                    string _guid = ds.Tables[0].Rows[0][0].ToString();
                    int _alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    string _name = ds.Tables[0].Rows[0][2].ToString();
                    string _parent = ds.Tables[0].Rows[0][3].ToString();
                    string _Parent_ = ds.Tables[0].Rows[0][4].ToString();
                    string _alias = ds.Tables[0].Rows[0][5].ToString();
                    string _uom = ds.Tables[0].Rows[0][6].ToString();
                    string _Uom_ = ds.Tables[0].Rows[0][7].ToString();
                    // The three opening figures are converted by strToDouble here and later
                    // printed back into the SQL text.
                    double _openingBalance = strToDouble(ds.Tables[0].Rows[0][8].ToString());
                    double _openingRate = strToDouble(ds.Tables[0].Rows[0][9].ToString());
                    double _openingValue = strToDouble(ds.Tables[0].Rows[0][10].ToString());
                    string _gstNatureOfGoods = ds.Tables[0].Rows[0][11].ToString();
                    string _gstHsnCode = ds.Tables[0].Rows[0][12].ToString();
                    string _gstTaxability = ds.Tables[0].Rows[0][13].ToString();

                    // Doubles are printed with InvariantCulture so the decimal separator is always
                    // a dot. On a machine whose culture uses commas, 12.5 would otherwise print as
                    // 12,5 and split into two SQL values.
                    strSql = "insert into mst_stock_item(machine_id,comp_id,finyearId,guid,alterid,name,parent,_parent,alias,uom,_uom,opening_balance,opening_rate,opening_value,gst_nature_of_goods,gst_hsn_code,gst_taxability) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "'," + finyearId + ",'" + sqlLiteral(_guid) + "'," + _alterId + ",'" + sqlLiteral(_name)
                        + "','" + sqlLiteral(_parent) + "','" + sqlLiteral(_Parent_) + "','" + sqlLiteral(_alias) + "','" + sqlLiteral(_uom) + "','" + sqlLiteral(_Uom_) + "'," + _openingBalance.ToString(CultureInfo.InvariantCulture)
                        + "," + _openingRate.ToString(CultureInfo.InvariantCulture) + "," + _openingValue.ToString(CultureInfo.InvariantCulture) + ",'" + sqlLiteral(_gstNatureOfGoods) + "','" + sqlLiteral(_gstHsnCode) + "','" + sqlLiteral(_gstTaxability) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_stock_item(machine_id,comp_id,finyearId,guid,alterid,name,parent,_parent,alias,uom,_uom,opening_balance,opening_rate,opening_value,gst_nature_of_goods,gst_hsn_code,gst_taxability) values");
                    // For several items, tables 0 to 13 hold the fourteen fields in parallel, each
                    // indexed by the same row number i.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _guid = ds.Tables[0].Rows[i][0].ToString();
                        int _alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        string _name = getStr(ds.Tables[2].Rows[i]);
                        string _parent = getStr(ds.Tables[3].Rows[i]);
                        string _Parent_ = getStr(ds.Tables[4].Rows[i]);
                        string _alias = getStr(ds.Tables[5].Rows[i]);
                        string _uom = getStr(ds.Tables[6].Rows[i]);
                        string _Uom_ = getStr(ds.Tables[7].Rows[i]);
                        // Numeric fields are first extracted by getStr and then converted by
                        // strToDouble.
                        double _openingBalance = strToDouble(getStr(ds.Tables[8].Rows[i]));
                        double _openingRate = strToDouble(getStr(ds.Tables[9].Rows[i]));
                        double _openingValue = strToDouble(getStr(ds.Tables[10].Rows[i]));
                        string _gstNatureOfGoods = getStr(ds.Tables[11].Rows[i]);
                        string _gstHsnCode = getStr(ds.Tables[12].Rows[i]);
                        string _gstTaxability = getStr(ds.Tables[13].Rows[i]);

                        // The three numeric columns are written unquoted and invariant-formatted,
                        // while every other field is wrapped in single quotes.
                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "'," + finyearId + ",'" + sqlLiteral(_guid) + "'," + _alterId + ",'" + _name
                        + "','" + _parent + "','" + _Parent_ + "','" + _alias + "','" + _uom + "','" + _Uom_ + "'," + _openingBalance.ToString(CultureInfo.InvariantCulture)
                        + "," + _openingRate.ToString(CultureInfo.InvariantCulture) + "," + _openingValue.ToString(CultureInfo.InvariantCulture) + ",'" + _gstNatureOfGoods + "','" + _gstHsnCode + "','" + _gstTaxability + "'),");
                        isUpdated = true;
                    }
                    // Strips the comma after the final value list so the statement ends cleanly.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    // One writeSql call carries every stock item, so a failure in any row leaves
                    // the batch unwritten.
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                Globals.writeLog("p_mst_stock_item", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies cost categories into mst_cost_category: guid, alter id, name and the two
        /// allocation fields. The fetch and parse steps match the other masters.
        /// </summary>
        public void p_mst_cost_category(string compId, string compName, string syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_cost_category_delta;
                    // The delta template is narrowed to alter ids past lastAlterIdMaster.
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_cost_category;
                }
                // No period applies, so the date elements are removed from the request.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                if (ds.Tables.Count < 1) { return; }
                // A single category is read from row 0, columns 0 to 4.
                if (ds.Tables.Count == 1)
                {
                    string _guid = ds.Tables[0].Rows[0][0].ToString();
                    int _alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    string _name = ds.Tables[0].Rows[0][2].ToString();
                    // Both allocation values are stored as the text they arrive as; nothing here
                    // converts them to booleans.
                    string _AllocateRevenue = ds.Tables[0].Rows[0][3].ToString();
                    string _allocateNonRevenue = ds.Tables[0].Rows[0][4].ToString();

                    // All text values in the single-row insert go through sqlLiteral.
                    strSql = "insert into mst_cost_category(machine_id,comp_id,guid,alterid,name,allocate_revenue,allocate_non_revenue) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + sqlLiteral(_name)
                        + "','" + sqlLiteral(_AllocateRevenue) + "','" + sqlLiteral(_allocateNonRevenue) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_cost_category(machine_id,comp_id,guid,alterid,name,allocate_revenue,allocate_non_revenue) values");
                    // Tables 0 to 4 must each have at least as many rows as table 0, because each
                    // is indexed by the same i.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _guid = ds.Tables[0].Rows[i][0].ToString();
                        int _alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        string _name = getStr(ds.Tables[2].Rows[i]);
                        string _AllocateRevenue = getStr(ds.Tables[3].Rows[i]);
                        string _allocateNonRevenue = getStr(ds.Tables[4].Rows[i]);

                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + _name
                        + "','" + _AllocateRevenue + "','" + _allocateNonRevenue + "'),");
                        isUpdated = true;
                    }
                    // Drops the trailing comma left by the loop.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // Failures are logged under this method's name along with the reply.
                Globals.writeLog("p_mst_cost_category", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies cost centres into mst_cost_centre. The layout is the godown layout with a
        /// category column where godowns have an address.
        /// </summary>
        public void p_mst_cost_centre(string compId, string compName, string syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_cost_centre_delta;
                    // lastAlterIdMaster bounds the delta request as it does for the other masters.
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_cost_centre;
                }
                // Cost centres take no period, so the date elements are removed.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                if (ds.Tables.Count < 1) { return; }
                // A single cost centre is read from row 0: guid, alterid, name, parent, _parent
                // and category in columns 0 to 5.
                if (ds.Tables.Count == 1)
                {
                    string _guid = ds.Tables[0].Rows[0][0].ToString();
                    int _alterId = Convert.ToInt32(ds.Tables[0].Rows[0][1].ToString());
                    string _name = ds.Tables[0].Rows[0][2].ToString();
                    string _parent = ds.Tables[0].Rows[0][3].ToString();
                    string _Parent_ = ds.Tables[0].Rows[0][4].ToString();
                    string _Category = ds.Tables[0].Rows[0][5].ToString();

                    // Every text field is escaped with sqlLiteral, and the alter id stays numeric.
                    strSql = "insert into mst_cost_centre(machine_id,comp_id,guid,alterid,name,parent,_parent,category) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + sqlLiteral(_name)
                        + "','" + sqlLiteral(_parent) + "','" + sqlLiteral(_Parent_) + "','" + sqlLiteral(_Category) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_cost_centre(machine_id,comp_id,guid,alterid,name,parent,_parent,category) values");
                    // The multi-record reply is read as six parallel tables indexed by the same
                    // row number.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _guid = ds.Tables[0].Rows[i][0].ToString();
                        int _alterId = Convert.ToInt32(ds.Tables[1].Rows[i][0].ToString());
                        string _name = getStr(ds.Tables[2].Rows[i]);
                        string _parent = getStr(ds.Tables[3].Rows[i]);
                        string _Parent_ = getStr(ds.Tables[4].Rows[i]);
                        string _Category = getStr(ds.Tables[5].Rows[i]);

                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_guid) + "'," + _alterId + ",'" + _name
                        + "','" + _parent + "','" + _Parent_ + "','" + _Category + "'),");
                        isUpdated = true;
                    }
                    // Removes the last comma before the batch is written.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // The reply and exception are logged, and no exception leaves the method.
                Globals.writeLog("p_mst_cost_centre", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies GST rate records into mst_gst_effective_rate. These rows have no guid or alter id
        /// columns and are identified only by item text, although delta mode still fills $$ALTER_ID
        /// in its template.
        /// </summary>
        public void p_mst_gst_effective_rate(string compId, string compName, string syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_gst_effective_rate_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_gst_effective_rate;
                }
                // The date element pair is stripped, so no period is sent with this request.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                if (ds.Tables.Count < 1) { return; }
                // A single rate record arrives as one table with eleven columns, starting with
                // item and _item at columns 0 and 1.
                if (ds.Tables.Count == 1)
                {
                    string _item = ds.Tables[0].Rows[0][0].ToString();
                    string _Item_ = ds.Tables[0].Rows[0][1].ToString();
                    string _applicableFrom = ds.Tables[0].Rows[0][2].ToString();
                    string _hsnDescription = ds.Tables[0].Rows[0][3].ToString();
                    string _hsnCode = ds.Tables[0].Rows[0][4].ToString();
                    // The rate is converted to a double and later printed with the invariant
                    // culture.
                    double _rate = strToDouble(ds.Tables[0].Rows[0][5].ToString());
                    string _isRcmApplicable = ds.Tables[0].Rows[0][6].ToString();
                    string _natureOfTransaction = ds.Tables[0].Rows[0][7].ToString();
                    string _natureOfGoods = ds.Tables[0].Rows[0][8].ToString();
                    string _supplyType = ds.Tables[0].Rows[0][9].ToString();
                    string _taxability = ds.Tables[0].Rows[0][10].ToString();

                    // Unlike the numeric columns in the other inserts, the rate here is placed
                    // between single quotes, so it is sent as a quoted literal.
                    strSql = "insert into mst_gst_effective_rate(machine_id,comp_id,item,_item,applicable_from,hsn_description,hsn_code,rate,is_rcm_applicable,nature_of_transaction,nature_of_goods,supply_type,taxability) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_item) + "','" + sqlLiteral(_Item_) + "','" + sqlLiteral(_applicableFrom) + "','" + sqlLiteral(_hsnDescription) + "','" + sqlLiteral(_hsnCode) + "','"
                        + _rate.ToString(CultureInfo.InvariantCulture) + "','" + sqlLiteral(_isRcmApplicable) + "','" + sqlLiteral(_natureOfTransaction) + "','" + sqlLiteral(_natureOfGoods) + "','" + sqlLiteral(_supplyType) + "','" + sqlLiteral(_taxability) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_gst_effective_rate(machine_id,comp_id,item,_item,applicable_from,hsn_description,hsn_code,rate,is_rcm_applicable,nature_of_transaction,nature_of_goods,supply_type,taxability) values");
                    // Every field, including the first, is extracted by getStr from its own table
                    // at row i.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _item = getStr(ds.Tables[0].Rows[i]);
                        string _Item_ = getStr(ds.Tables[1].Rows[i]);
                        string _applicableFrom = getStr(ds.Tables[2].Rows[i]);
                        string _hsnDescription = getStr(ds.Tables[3].Rows[i]);
                        string _hsnCode = getStr(ds.Tables[4].Rows[i]);
                        // The rate passes through getStr and strToDouble before being formatted.
                        double _rate = strToDouble(getStr(ds.Tables[5].Rows[i]));
                        string _isRcmApplicable = getStr(ds.Tables[6].Rows[i]);
                        string _natureOfTransaction = getStr(ds.Tables[7].Rows[i]);
                        string _natureOfGoods = getStr(ds.Tables[8].Rows[i]);
                        string _supplyType = getStr(ds.Tables[9].Rows[i]);
                        string _taxability = getStr(ds.Tables[10].Rows[i]);

                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "','" + _item + "','" + _Item_ + "','" + _applicableFrom + "','" + _hsnDescription + "','" + _hsnCode + "','"
                        + _rate.ToString(CultureInfo.InvariantCulture) + "','" + _isRcmApplicable + "','" + _natureOfTransaction + "','" + _natureOfGoods + "','" + _supplyType + "','" + _taxability + "'),");
                        isUpdated = true;
                    }
                    // Removes the trailing comma after the final rate row.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // Failures are logged with the reply text, and the method returns normally.
                Globals.writeLog("p_mst_gst_effective_rate", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies opening batch allocations into mst_opening_batch_allocation: item, three opening
        /// figures, godown and manufactured-on value. Rows carry no guid or alter id.
        /// </summary>
        public void p_mst_opening_batch_allocation(string compId, string compName, string syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_opening_batch_allocation_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_opening_batch_allocation;
                }
                // The date placeholders are removed, so the request carries no period.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                if (ds.Tables.Count < 1) { return; }
                // A single allocation is read from row 0, columns 0 to 7, with the three opening
                // figures at columns 2 to 4.
                if (ds.Tables.Count == 1)
                {
                    string _item = ds.Tables[0].Rows[0][0].ToString();
                    string _Item_ = ds.Tables[0].Rows[0][1].ToString();
                    double _openingBalance = strToDouble(ds.Tables[0].Rows[0][2].ToString());
                    double _openingRate = strToDouble(ds.Tables[0].Rows[0][3].ToString());
                    double _openingValue = strToDouble(ds.Tables[0].Rows[0][4].ToString());
                    string _godown = ds.Tables[0].Rows[0][5].ToString();
                    string _Godown_ = ds.Tables[0].Rows[0][6].ToString();
                    // manufactured_on is stored as the text received and is not parsed as a date.
                    string _manufacturedOn = ds.Tables[0].Rows[0][7].ToString();

                    // The three opening figures are written unquoted and invariant-formatted, and
                    // the remaining fields are escaped and quoted.
                    strSql = "insert into mst_opening_batch_allocation(machine_id,comp_id,item,_item,opening_balance,opening_rate,opening_value,godown,_godown,manufactured_on) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_item) + "','" + sqlLiteral(_Item_) + "'," + _openingBalance.ToString(CultureInfo.InvariantCulture) + "," + _openingRate.ToString(CultureInfo.InvariantCulture) + "," + _openingValue.ToString(CultureInfo.InvariantCulture) + ",'" + sqlLiteral(_godown) + "','"
                        + sqlLiteral(_Godown_) + "','" + sqlLiteral(_manufacturedOn) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_opening_batch_allocation(machine_id,comp_id,item,_item,opening_balance,opening_rate,opening_value,godown,_godown,manufactured_on) values");
                    // Eight parallel tables hold the fields of each allocation, all indexed by row
                    // i.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _item = getStr(ds.Tables[0].Rows[i]);
                        string _Item_ = getStr(ds.Tables[1].Rows[i]);
                        double _openingBalance = strToDouble(getStr(ds.Tables[2].Rows[i]));
                        double _openingRate = strToDouble(getStr(ds.Tables[3].Rows[i]));
                        double _openingValue = strToDouble(getStr(ds.Tables[4].Rows[i]));
                        string _godown = getStr(ds.Tables[5].Rows[i]);
                        string _Godown_ = getStr(ds.Tables[6].Rows[i]);
                        string _manufacturedOn = getStr(ds.Tables[7].Rows[i]);

                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "','" + _item + "','" + _Item_ + "'," + _openingBalance.ToString(CultureInfo.InvariantCulture) + "," + _openingRate.ToString(CultureInfo.InvariantCulture) + "," + _openingValue.ToString(CultureInfo.InvariantCulture) + ",'" + _godown + "','"
                        + _Godown_ + "','" + _manufacturedOn + "'),");
                        isUpdated = true;
                    }
                    // Strips the comma left after the last appended row.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // The reply is logged with the exception, and the method returns without
                // rethrowing.
                Globals.writeLog("p_mst_opening_batch_allocation", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies opening bill allocations into mst_opening_bill_allocation. Each row holds the
        /// ledger, _ledger, an opening balance and a bill date.
        /// </summary>
        public void p_mst_opening_bill_allocation(string compId, string compName, string syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.mst_opening_bill_allocation_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.mst_opening_bill_allocation;
                }
                // The request carries no period, so the date element pair is cut out.
                strXml = strXml.Replace("<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>", "");
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                if (ds.Tables.Count < 1) { return; }
                // A single bill allocation is read from row 0: ledger, _ledger, opening balance
                // and bill date in columns 0 to 3.
                if (ds.Tables.Count == 1)
                {
                    string _ledger = ds.Tables[0].Rows[0][0].ToString();
                    string _Ledger_ = ds.Tables[0].Rows[0][1].ToString();
                    double _openingBalance = strToDouble(ds.Tables[0].Rows[0][2].ToString());
                    // The bill date stays text as received; only the balance is converted to a
                    // number.
                    string _billDate = ds.Tables[0].Rows[0][3].ToString();

                    strSql = "insert into mst_opening_bill_allocation(machine_id,comp_id,ledger,_ledger,opening_balance,bill_date) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "','" + sqlLiteral(_ledger) + "','" + sqlLiteral(_Ledger_) + "'," + _openingBalance.ToString(CultureInfo.InvariantCulture) + ",'" + sqlLiteral(_billDate) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into mst_opening_bill_allocation(machine_id,comp_id,ledger,_ledger,opening_balance,bill_date) values");
                    // For several bills, tables 0 to 3 are read in parallel at row i.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _ledger = getStr(ds.Tables[0].Rows[i]);
                        string _Ledger_ = getStr(ds.Tables[1].Rows[i]);
                        double _openingBalance = strToDouble(getStr(ds.Tables[2].Rows[i]));
                        string _billDate = getStr(ds.Tables[3].Rows[i]);

                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "','" + _ledger + "','" + _Ledger_ + "'," + _openingBalance.ToString(CultureInfo.InvariantCulture) + ",'" + _billDate + "'),");
                        isUpdated = true;
                    }
                    // Removes the trailing comma so the value lists end cleanly.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // Failures are logged with the reply so the offending data can be seen.
                Globals.writeLog("p_mst_opening_bill_allocation", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies ledger opening balances for one financial year into trn_ledger_opbal. Unlike the
        /// other methods, it finds its tables by name instead of position and has no single-record
        /// branch.
        /// </summary>
        public void p_trn_ledger_opbal(string compId, string compName, int finyearId, string fromDate, string toDate, String syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_ledger_opbal_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.trn_ledger_opbal;
                }
                // The from and to dates are substituted as passed, before the company name.
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                // The method exits quietly when the reply has no tables or lacks a table named
                // GUID, so nothing is written.
                if (ds.Tables.Count < 1 || !ds.Tables.Contains("GUID")) { return; }
                StringBuilder sbStrSql = new StringBuilder("insert into trn_ledger_opbal(machine_id,comp_id,finyearId,guid,alterid,opening_balance) values");
                // Row i of the GUID table is paired with row i of the ALTERID and OPENINGBALANCE
                // tables. If either of those tables is missing, the name lookup returns null, and
                // the resulting exception is logged.
                for (int i = 0; i < ds.Tables["GUID"].Rows.Count; i++)
                {
                    // Each value is read from column 1 of its table. The guid is lower-cased, so
                    // the same guid in any letter case is stored as the same text.
                    string _guid = ds.Tables["GUID"].Rows[i][1].ToString().ToLower();
                    int _alterId = Convert.ToInt32(ds.Tables["ALTERID"].Rows[i][1].ToString());
                    double _openingBalance = strToDouble(ds.Tables["OPENINGBALANCE"].Rows[i][1].ToString());

                    // finyearId, the alter id and the opening balance are written unquoted, with
                    // the balance invariant-formatted.
                    sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "'," + finyearId + ",'" + sqlLiteral(_guid) + "'," + _alterId + "," + _openingBalance.ToString(CultureInfo.InvariantCulture) + "),");
                    isUpdated = true;
                }
                // Removes the comma after the final value list.
                sbStrSql.Remove(sbStrSql.Length - 1, 1);
                Globals.writeSql(sbStrSql.ToString());
            }
            catch (Exception e)
            {
                // Any failure is logged along with the reply, and nothing propagates to the
                // caller.
                Globals.writeLog("p_trn_ledger_opbal", strResp + "\r\n" + e.ToString());
            }
        }
        /// <summary>
        /// Copies closing stock values per ledger into trn_closingstock_ledger for one financial
        /// year. The dates are filled into the request, and the single-record and multi-record
        /// branches are laid out like the masters.
        /// </summary>
        public void p_trn_closingstock_ledger(string compId, string compName, int finyearId, string fromDate, string toDate, String syncType)
        {
            try
            {
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_closingstock_ledger_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdMaster.ToString());
                }
                else
                {
                    strXml = Envelope.trn_closingstock_ledger;
                }
                // fromDate and toDate replace their placeholders verbatim, so they must match the
                // template's expected format.
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = ExecuteXml(strXml).Result;

                DataSet ds = new DataSet();
                ds.ReadXml(new XmlTextReader(new StringReader(strResp)) { XmlResolver = null });
                if (ds.Tables.Count < 1) { return; }
                // A single record is read from row 0: ledger, _ledger, stock date and stock value
                // in columns 0 to 3.
                if (ds.Tables.Count == 1)
                {
                    string _ledger = ds.Tables[0].Rows[0][0].ToString();
                    string _Ledger_ = ds.Tables[0].Rows[0][1].ToString();
                    string _stockDate = ds.Tables[0].Rows[0][2].ToString();
                    double _stockValue = strToDouble(ds.Tables[0].Rows[0][3].ToString());

                    // The stock value is the only unquoted value besides mId and finyearId, and it
                    // is printed with the invariant culture.
                    strSql = "insert into trn_closingstock_ledger(machine_id,comp_id,finyearId,ledger,_ledger,stock_date,stock_value) values("
                        + Globals.mId + ",'" + sqlLiteral(compId) + "'," + finyearId + ",'" + sqlLiteral(_ledger) + "','" + sqlLiteral(_Ledger_) + "','" + sqlLiteral(_stockDate) + "',"
                        + _stockValue.ToString(CultureInfo.InvariantCulture) + ")";
                    Globals.writeSql(strSql);
                    isUpdated = true;
                }
                else
                {
                    StringBuilder sbStrSql = new StringBuilder("insert into trn_closingstock_ledger(machine_id,comp_id,finyearId,ledger,_ledger,stock_date,stock_value) values");
                    // The multi-record reply is read as four parallel tables indexed by row i.
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        string _ledger = getStr(ds.Tables[0].Rows[i]);
                        string _Ledger_ = getStr(ds.Tables[1].Rows[i]);
                        string _stockDate = getStr(ds.Tables[2].Rows[i]);
                        double _stockValue = strToDouble(getStr(ds.Tables[3].Rows[i]));

                        sbStrSql.Append("(" + Globals.mId + ",'" + sqlLiteral(compId) + "'," + finyearId + ",'" + _ledger + "','" + _Ledger_ + "','" + _stockDate + "',"
                        + _stockValue.ToString(CultureInfo.InvariantCulture) + "),");
                        isUpdated = true;
                    }
                    // Drops the comma left after the last row before the single write.
                    sbStrSql.Remove(sbStrSql.Length - 1, 1);
                    Globals.writeSql(sbStrSql.ToString());
                }
            }
            catch (Exception e)
            {
                // Failures are logged together with the raw reply, and no exception leaves the
                // method.
                Globals.writeLog("p_trn_closingstock_ledger", strResp + "\r\n" + e.ToString());
            }
        }
    }
}
