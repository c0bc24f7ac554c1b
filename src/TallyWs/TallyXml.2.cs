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
        public void UpdateCompanyCloud()
        {
            try
            {
                StringBuilder cm = new StringBuilder("");
                string jsonParameters = "{\"machineId\": \"" + Globals.mId + "\"}";
                string jsonData = System.Threading.Tasks.Task.Run(async () =>
                {
                    return await Globals.PostApi("desktop/get-company-info", jsonParameters).ConfigureAwait(continueOnCapturedContext: false);
                }).Result;
                if (!jsonData.Contains("{\"data\":[],\"status\":true}"))
                {
                    dynamic data = JsonConvert.DeserializeObject(jsonData);
                    int d = 0;
                    while (d < data.data.Count)
                    {
                        cm.Append("'" + data.data[d].guid.ToString().Replace("'", "''") + "',");
                        // Company
                        DataTable dtc = Globals.db.GetDataTable("select * from company where guid ='" + data.data[d].guid.ToString().Replace("'", "''") + "' and alterid !=" + data.data[d].alterid.ToString());
                        if (dtc.Rows.Count > 0)
                        {
                            var row = dtc.Rows[0];
                            strSql = "update company set alterid=" + row["alterid"].ToString()
                                + ",name ='" + row["name"].ToString().Replace("'", "''")
                                + "',starttime_from='" + row["starttime_from"].ToString().Replace("'", "''")
                                + "',books_from='" + row["books_from"].ToString().Replace("'", "''")
                                + "',ending_at='" + row["ending_at"].ToString().Replace("'", "''")
                                + "',lastvoucher_date='" + row["lastvoucher_date"].ToString().Replace("'", "''")
                                + "',thisyear_begin='" + row["thisyear_begin"].ToString().Replace("'", "''")
                                + "',cheque_name='" + row["cheque_name"].ToString().Replace("'", "''")
                                + "',contact_name='" + row["contact_name"].ToString().Replace("'", "''")
                                + "',contact_phone='" + row["contact_phone"].ToString().Replace("'", "''")
                                + "',contact_email='" + row["contact_email"].ToString().Replace("'", "''")
                                + "',website='" + row["website"].ToString().Replace("'", "''")
                                + "',address1='" + row["address1"].ToString().Replace("'", "''")
                                + "',address2='" + row["address2"].ToString().Replace("'", "''")
                                + "',address3='" + row["address3"].ToString().Replace("'", "''")
                                + "',state='" + row["state"].ToString().Replace("'", "''")
                                + "',pincode='" + row["pincode"].ToString().Replace("'", "''")
                                + "',country='" + row["country"].ToString().Replace("'", "''")
                                + "',incometax_no='" + row["incometax_no"].ToString().Replace("'", "''")
                                + "',gst_no='" + row["gst_no"].ToString().Replace("'", "''")
                                + "',comp_code='" + row["comp_code"].ToString().Replace("'", "''")
                                + "',destination='" + row["destination"].ToString().Replace("'", "''")
                                + "' where machine_id = " + Globals.mId
                                + " and guid='" + data.data[d].guid.ToString().Replace("'", "''") + "'";
                            Globals.writeSql(strSql);
                        }
                        // Finyears
                        DataTable dtfy = Globals.db.GetDataTable("select * from company_finyear where comp_id ='" + data.data[d].guid.ToString().Replace("'", "''") + "' and name not in (" + data.data[d].finyearIds.ToString() + ")");
                        foreach (DataRow dr in dtfy.Rows)
                        {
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

                    if (cm.Length > 0)
                        cm.Remove(cm.Length - 1, 1);
                }

                var dc = Globals.db.GetDataTable("select * from company where guid not in (" + cm + ")");
                foreach (DataRow dr in dc.Rows)
                {
                    strSql = "insert into company(machine_id,guid,alterid,name,starttime_from,books_from,ending_at,lastvoucher_date,thisyear_begin,cheque_name,contact_name,contact_phone,contact_email,website,address1,address2,address3,state,pincode,country,incometax_no,gst_no,comp_code,destination,inTally,selected) values ("
                        + Globals.mId + ",'"
                        + dr["guid"].ToString().Replace("'", "''") + "',"
                        + Convert.ToInt32(dr["alterid"].ToString()) + ",'"
                        + dr["name"].ToString().Replace("'", "''") + "', '"
                        + dr["starttime_from"].ToString().Replace("'", "''") + "','"
                        + dr["books_from"].ToString().Replace("'", "''") + "','"
                        + dr["ending_at"].ToString().Replace("'", "''") + "','"
                        + dr["lastvoucher_date"].ToString().Replace("'", "''") + "','"
                        + dr["thisyear_begin"].ToString().Replace("'", "''") + "','"
                        + dr["cheque_name"].ToString().Replace("'", "''") + "','"
                        + dr["contact_name"].ToString().Replace("'", "''") + "','"
                        + dr["contact_phone"].ToString().Replace("'", "''") + "','"
                        + dr["contact_email"].ToString().Replace("'", "''") + "','"
                        + dr["website"].ToString().Replace("'", "''") + "','"
                        + dr["address1"].ToString().Replace("'", "''") + "','"
                        + dr["address2"].ToString().Replace("'", "''") + "','"
                        + dr["address3"].ToString().Replace("'", "''") + "','"
                        + dr["state"].ToString().Replace("'", "''") + "','"
                        + dr["pincode"].ToString().Replace("'", "''") + "','"
                        + dr["country"].ToString().Replace("'", "''") + "','"
                        + dr["incometax_no"].ToString().Replace("'", "''") + "','"
                        + dr["gst_no"].ToString().Replace("'", "''") + "','"
                        + dr["comp_code"].ToString().Replace("'", "''") + "','"
                        + dr["destination"].ToString().Replace("'", "''") + "',1,1)";
                    Globals.writeSql(strSql);
                }

                dc = Globals.db.GetDataTable("select * from company_finyear where comp_id not in (" + cm + ") order by id");
                foreach (DataRow dr in dc.Rows)
                {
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
