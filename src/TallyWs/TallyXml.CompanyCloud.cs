/*
 * Sends local company and financial-year records for this machine to a cloud service by building
 * SQL statements from local tables. It first asks the service which companies it already holds.
 * For each known company whose local alterid differs, it builds an update, and it builds inserts
 * for local financial years whose names the service did not list. The known guids are gathered
 * into a quoted list, which then picks out local companies and years the service lacks entirely,
 * built as inserts. Every statement goes to Globals.writeSql, and any exception stops the run and
 * is logged under the method name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Windows.Forms;

using System.Web;
using System.Security.Cryptography;

using Newtonsoft.Json;
using BrariVia;

namespace BrariVia.TallyWs
{
    partial class TallyXml
    {
        /// <summary>
        /// Runs synchronously from the caller's view, blocking until the web call finishes, and it
        /// writes each statement through Globals.writeSql as it goes, so statements made before an
        /// exception are not undone.
        /// </summary>
        public void UpdateCompanyCloud()
        {
            try
            {
                StringBuilder cm = new StringBuilder("");
                string jsonParameters = "{\"machineId\": \"" + Globals.mId + "\"}";
                // Task.Run with ConfigureAwait(false) lets .Result wait on the post without
                // needing the caller's synchronization context, for example a Windows Forms UI
                // thread.
                string jsonData = System.Threading.Tasks.Task.Run(async () =>
                {
                    return await Globals.PostApi("desktop/get-company-info", jsonParameters).ConfigureAwait(continueOnCapturedContext: false);
                }).Result;
                // Only this exact serialized text counts as an empty reply; any other text, even
                // an empty list spelled with different spacing, goes through the deserialize path.
                if (!jsonData.Contains("{\"data\":[],\"status\":true}"))
                {
                    dynamic data = JsonConvert.DeserializeObject(jsonData);
                    int d = 0;
                    // data.data is a dynamic JSON array, so Count and the member names guid,
                    // alterid and finyearIds are resolved at run time.
                    while (d < data.data.Count)
                    {
                        // Each guid is wrapped in quotes with inner quotes doubled, then followed
                        // by a comma, so guids a and b give 'a','b', before the trim below.
                        cm.Append("'" + data.data[d].guid.ToString().Replace("'", "''") + "',");
                        // Company
                        DataTable dtc = Globals.db.GetDataTable("select * from company where guid ='" + data.data[d].guid.ToString().Replace("'", "''") + "' and alterid !=" + data.data[d].alterid.ToString());
                        // The query matches only rows whose alterid differs from the cloud value,
                        // so a company with no changes gives no rows and no update.
                        if (dtc.Rows.Count > 0)
                        {
                            var row = dtc.Rows[0];
                            // The values come from the local row, not from the reply. For example,
                            // cloud alterid 5 and local alterid 7 produce an update that sets
                            // alterid to 7. The statement is limited to this machine id and guid.
                            strSql = "update company set alterid=" + row["alterid"].ToString()
                                + ",name ='" + sqlText(row["name"].ToString())
                                + "',starttime_from='" + sqlText(row["starttime_from"].ToString())
                                + "',books_from='" + sqlText(row["books_from"].ToString())
                                + "',ending_at='" + sqlText(row["ending_at"].ToString())
                                + "',lastvoucher_date='" + sqlText(row["lastvoucher_date"].ToString())
                                + "',thisyear_begin='" + sqlText(row["thisyear_begin"].ToString())
                                + "',cheque_name='" + sqlText(row["cheque_name"].ToString())
                                + "',contact_name='" + sqlText(row["contact_name"].ToString())
                                + "',contact_phone='" + sqlText(row["contact_phone"].ToString())
                                + "',contact_email='" + sqlText(row["contact_email"].ToString())
                                + "',website='" + sqlText(row["website"].ToString())
                                + "',address1='" + sqlText(row["address1"].ToString())
                                + "',address2='" + sqlText(row["address2"].ToString())
                                + "',address3='" + sqlText(row["address3"].ToString())
                                + "',state='" + sqlText(row["state"].ToString())
                                + "',pincode='" + sqlText(row["pincode"].ToString())
                                + "',country='" + sqlText(row["country"].ToString())
                                + "',incometax_no='" + sqlText(row["incometax_no"].ToString())
                                + "',gst_no='" + sqlText(row["gst_no"].ToString())
                                + "',comp_code='" + sqlText(row["comp_code"].ToString())
                                + "',destination='" + sqlText(row["destination"].ToString())
                                + "' where machine_id = " + Globals.mId
                                + " and guid='" + sqlText(data.data[d].guid.ToString()) + "'";
                            Globals.writeSql(strSql);
                        }
                        // Finyears
                        DataTable dtfy = Globals.db.GetDataTable("select * from company_finyear where comp_id ='" + data.data[d].guid.ToString().Replace("'", "''") + "' and name not in (" + data.data[d].finyearIds.ToString() + ")");
                        // The query splices finyearIds into the not in list as it is, so the
                        // service's value must already be a valid SQL list of names. Each local
                        // year whose name is not listed becomes an insert.
                        foreach (DataRow dr in dtfy.Rows)
                        {
                            // Convert.ToInt32 on selected turns a boolean or numeric column into 0
                            // or 1 for the statement.
                            strSql = "insert into company_finyear(finyear_id,comp_id,machine_id,name,year_start,year_end,start_date,end_date,selected) values ("
                                + Convert.ToInt32(dr["finyear_id"].ToString()) + ",'"
                                + dr["comp_id"].ToString() + "',"
                                + Globals.mId + ",'"
                                + dr["name"].ToString() + "','"
                                + dr["year_start"].ToString() + "','"
                                + dr["year_end"].ToString() + "','"
                                + dr["start_date"].ToString() + "','"
                                + dr["end_date"].ToString() + "',"
                                + Convert.ToInt32(dr["selected"]) + ")";
                            Globals.writeSql(strSql);
                        }
                        d++;
                    } // while loop end

                    // This removes the trailing comma, so 'a','b', becomes 'a','b' and can sit
                    // inside not in (...).
                    if (cm.Length > 0)
                        cm.Remove(cm.Length - 1, 1);
                }

                // Companies whose guid is not in the list are the ones the service does not hold.
                // When the reply was the empty form, cm stays empty and the list inside the
                // parentheses is blank.
                var dc = Globals.db.GetDataTable("select * from company where guid not in (" + cm + ")");
                foreach (DataRow dr in dc.Rows)
                {
                    // inTally and selected are both written as 1 for every company sent this way.
                    // Text fields pass through sqlText, and alterid is written as an integer.
                    strSql = "insert into company(machine_id,guid,alterid,name,starttime_from,books_from,ending_at,lastvoucher_date,thisyear_begin,cheque_name,contact_name,contact_phone,contact_email,website,address1,address2,address3,state,pincode,country,incometax_no,gst_no,comp_code,destination,inTally,selected) values ("
                        + Globals.mId + ",'"
                        + sqlText(dr["guid"].ToString()) + "',"
                        + Convert.ToInt32(dr["alterid"].ToString()) + ",'"
                        + sqlText(dr["name"].ToString()) + "', '"
                        + sqlText(dr["starttime_from"].ToString()) + "','"
                        + sqlText(dr["books_from"].ToString()) + "','"
                        + sqlText(dr["ending_at"].ToString()) + "','"
                        + sqlText(dr["lastvoucher_date"].ToString()) + "','"
                        + sqlText(dr["thisyear_begin"].ToString()) + "','"
                        + sqlText(dr["cheque_name"].ToString()) + "','"
                        + sqlText(dr["contact_name"].ToString()) + "','"
                        + sqlText(dr["contact_phone"].ToString()) + "','"
                        + sqlText(dr["contact_email"].ToString()) + "','"
                        + sqlText(dr["website"].ToString()) + "','"
                        + sqlText(dr["address1"].ToString()) + "','"
                        + sqlText(dr["address2"].ToString()) + "','"
                        + sqlText(dr["address3"].ToString()) + "','"
                        + sqlText(dr["state"].ToString()) + "','"
                        + sqlText(dr["pincode"].ToString()) + "','"
                        + sqlText(dr["country"].ToString()) + "','"
                        + sqlText(dr["incometax_no"].ToString()) + "','"
                        + sqlText(dr["gst_no"].ToString()) + "','"
                        + sqlText(dr["comp_code"].ToString()) + "','"
                        + sqlText(dr["destination"].ToString()) + "',1,1)";
                    Globals.writeSql(strSql);
                }

                // This sends every financial year of the companies added above. Ordering by id
                // keeps the local insert order.
                dc = Globals.db.GetDataTable("select * from company_finyear where comp_id not in (" + cm + ") order by id");
                foreach (DataRow dr in dc.Rows)
                {
                    // Apart from the ordering, this builds the same insert as the per-company year
                    // loop, using the local finyear_id and comp_id.
                    strSql = "insert into company_finyear(finyear_id,comp_id,machine_id,name,year_start,year_end,start_date,end_date,selected) values ("
                        + Convert.ToInt32(dr["finyear_id"].ToString()) + ",'"
                        + dr["comp_id"].ToString() + "',"
                        + Globals.mId + ",'"
                        + dr["name"].ToString() + "','"
                        + dr["year_start"].ToString() + "','"
                        + dr["year_end"].ToString() + "','"
                        + dr["start_date"].ToString() + "','"
                        + dr["end_date"].ToString() + "',"
                        + Convert.ToInt32(dr["selected"]) + ")";
                    Globals.writeSql(strSql);
                }
            }
            catch (Exception ex) { Globals.writeLog("UpdateCompanyCloud", ex.ToString()); }
        }
    }
}
