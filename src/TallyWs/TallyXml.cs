/*
 * Fetches the company list from a Tally server as XML over HTTP and writes each company into the
 * local SQLite company table. ExecuteXml posts a request to Globals.TallyHost and
 * Globals.TallyPort and returns cleaned response text, or an empty string on any failure.
 * getCompanies blocks on that call, parses the reply into a DataSet, first marks every stored
 * company as not in Tally and then replaces each returned company with inTally=1. For each company
 * it then calls CreateFinanialYears and UpdateCompanyGST, and it calls UpdateCompanyCloud once
 * after the loop.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace BrariVia.TallyWs {
    partial class TallyXml {
        /// <summary>
        /// These fields are static, so every instance shares them and each call overwrites them.
        /// </summary>
        private static string strXml;
        private static string strResp;
        private static string strSql;
        private static int lastAlterIdMaster;
        private static int lastAlterIdTransaction;
        private static bool isUpdated;

        async Task<string> ExecuteXml ( string cmdXml ) {
            string getUrl = "http://" + Globals.TallyHost + ":" + Globals.TallyPort;
            // This local strResp hides the static field of the same name, so the static field is
            // never changed here.
            string strResp = "";

            try {
                // Encoding.Unicode yields UTF-16 bytes, which is why the header below declares
                // charset=utf-16.
                HttpContent content = new ByteArrayContent (Encoding.Unicode.GetBytes (cmdXml));

                content.Headers.Add ("Content-Type", "text/xml; charset=utf-16");
                // ConfigureAwait(false) lets the method resume off the caller's context, so the
                // blocking .Result in getCompanies does not wait on that context to finish.
                HttpResponseMessage response = await Globals.httpClient.PostAsync (getUrl, content).ConfigureAwait (false);

                response.EnsureSuccessStatusCode ();
                strResp = await response.Content.ReadAsStringAsync ().ConfigureAwait (false);
                // Drops NUL, several control characters and CRLF, and turns every "~" into "-" so
                // that "~" cannot occur in the data and is free to act as a marker in the steps
                // below.
                strResp = String.IsNullOrEmpty (strResp) ? "" : strResp.Replace ("\0", string.Empty).Replace ("\x0003", string.Empty).Replace ("\x0004", string.Empty).Replace ("\x0013", string.Empty).Replace ("\r\n", "").Replace ("~", "-");
                if ( strResp.StartsWith ("< E N V E L O P E >") ) {
                    // Handles a reply whose characters are separated by single spaces, where a
                    // real space arrives as two. For example "A B  C" becomes "A B~C", then
                    // "AB~C", then "AB C".
                    strResp = strResp.Replace ("  ", "~").Replace (" ", "").Replace ("~", " ");
                }
                // The 0x05 character becomes "~", and the next step removes any space that follows
                // it.
                strResp = strResp.Replace ("\x5" , "~");
                strResp = strResp.Replace ("~ ", "~");
                // Quotes stay as Tally sent them: each value is escaped where it goes into SQL.
                strResp = strResp.Replace ("<FLDBLANK></FLDBLANK>", "").Replace ("UDF:", "").Trim ();
                return Globals.stripNonValidXMLCharacters (strResp);
            }
            catch ( Exception e ) {
                Globals.writeLog ("ExecuteXml", cmdXml + "\r\n" + e.ToString ());
                // For this one HResult an extra "Tally Overflow Limit" line is logged. Every
                // failure still returns "".
                if ( e.HResult.ToString ().Equals ("-2146233079") ) {
                    Globals.writeLog ("ExecuteXml", "Tally Overflow Limit");
                }
                return "";

            }
        }

        /// <summary>
        /// Null becomes "" and each single quote is doubled, so it's becomes it''s inside a quoted
        /// SQL literal.
        /// </summary>
        static string SqlText ( string value ) {
            return value == null ? "" : value.Replace ("'", "''");
        }

        public DataRow GetCompanybyGUID ( string compId ) {
            // Rows[0] throws if no company row has this guid.
            return Globals.db.GetDataTable ("select * from company where guid = '" + SqlText (Globals.XmlToStr (compId)) + "'").Rows[0];
        }
        #region Master Upload

        public bool getCompanies () {
            bool retVal = false;
            string compGUID, alterId, compName, startTime, strBooksFrom, endBooksAt, lastVoucherDate, thisYearFrom, chequeName, contName, contPhone, contEmail, website, add1, add2, add3, state, pincode, country, incTaxNo, compNumber, destPath;
            string fVoucherDate = "";
            try {
                strXml = Envelope.Companies;
                strResp = ExecuteXml (strXml).Result;
                if ( strResp == "" || strResp == "<ENVELOPE></ENVELOPE>" ) {
                    return retVal;
                }
                // Cuts out everything from <DESC> through </DESC>, where 7 is the length of
                // "</DESC>". If <DESC> is absent, IndexOf returns -1 and Substring throws, which
                // the outer catch turns into false.
                string resp = strResp.Substring (0, strResp.IndexOf ("<DESC>"));

                resp += strResp.Substring (strResp.IndexOf ("</DESC>") + 7);
                DataSet ds = new DataSet ();
                ds.ReadXml (new XmlTextReader (new StringReader (resp)));
                // Every stored company starts at inTally=0. Only companies present in this reply
                // get 1 back through the REPLACE below.
                Globals.db.ExecuteNonQuery ("update company set inTally=0");
                for ( int i = 0; i < ds.Tables["COMPANY"].Rows.Count; i++ ) {
                    // This relies on row i of each child table belonging to COMPANY row i and on
                    // the value being in column 1.
                    compGUID = ds.Tables["GUID"].Rows[i][1].ToString ().ToLower ();
                    alterId = ds.Tables["ALTERID"].Rows[i][1].ToString ();
                    // The name is XML-escaped before it is stored, and it is then SQL-escaped in
                    // the statement.
                    compName = ds.Tables["COMPANY"].Rows[i][1].ToString ().Replace ("&", "&amp;").Replace ("<", "&lt;").Replace (">", "&gt;").Replace ("\"", "&quot;").Replace ("'", "&apos;");
                    startTime = getStrComp (ds, "STARTINGFROM", i);
                    strBooksFrom = getStrComp (ds, "BOOKSFROM", i);
                    endBooksAt = getStrComp (ds, "ENDINGAT", i);
                    lastVoucherDate = getStrComp (ds, "LASTVOUCHERDATE", i);
                    thisYearFrom = getStrComp (ds, "_THISYEARBEG", i);
                    chequeName = getStrComp (ds, "COMPANYCHEQUENAME", i);
                    contName = getStrComp (ds, "COMPANYCONTACTPERSON", i);
                    contPhone = getStrComp (ds, "COMPANYCONTACTNUMBER", i);
                    contEmail = getStrComp (ds, "EMAIL", i);
                    website = getStrComp (ds, "WEBSITE", i);
                    add1 = getStrComp (ds, "_ADDRESS1", i);
                    add2 = getStrComp (ds, "_ADDRESS2", i);
                    add3 = getStrComp (ds, "_ADDRESS3", i);
                    state = getStrComp (ds, "STATENAME", i);
                    pincode = getStrComp (ds, "PINCODE", i);
                    country = getStrComp (ds, "COUNTRYNAME", i);
                    incTaxNo = getStrComp (ds, "INCOMETAXNUMBER", i);
                    compNumber = getStrComp (ds, "COMPANYNUMBER", i);
                    destPath = ds.Tables["DESTINATION"].Rows[i][1].ToString ();
                    try {
                        // An eight-digit yyyyMMdd value becomes yyyy-MM-dd. Anything that does not
                        // parse is stored as Tally sent it.
                        fVoucherDate = DateTime.ParseExact (lastVoucherDate, "yyyyMMdd", CultureInfo.InvariantCulture).ToString ("yyyy-MM-dd");
                    }
                    catch {
                        fVoucherDate = lastVoucherDate;
                    }
                    // The BOOKSFROM value is overwritten, so books_from and CreateFinanialYears
                    // both receive the STARTINGFROM value.
                    strBooksFrom = startTime;
                    if ( alterId == "" ) {
                        alterId = "1";
                    }
                    // Normalises the number, so "007" becomes "7". A non-numeric value throws and
                    // ends the whole loop, but companies already written stay written.
                    alterId = long.Parse (alterId, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString (CultureInfo.InvariantCulture);

                    // REPLACE deletes any row with a clashing unique key and inserts a fresh one,
                    // so selected is set again: 1 for a company with no years yet or a ticked
                    // year, 0 for one whose years are all unticked.
                    strSql = ("replace into company" +
                                "(machine_id,guid,alterid,name,starttime_from,books_from,ending_at,lastvoucher_date,thisyear_begin" +
                                ",cheque_name,contact_name,contact_phone,contact_email,website,address1,address2,address3,state,pincode,country,incometax_no,comp_code,destination,inTally,selected)" +
                                " values (" + Globals.mId + ",'" + SqlText (compGUID) + "'," + alterId + ",'" + SqlText (compName) + "', '" + SqlText (startTime) + "','" + SqlText (strBooksFrom) + "','" + SqlText (endBooksAt) + "'" +
                                ",'" + SqlText (fVoucherDate) + "','" + SqlText (thisYearFrom) + "','" + SqlText (chequeName) + "','" + SqlText (contName) + "','" + SqlText (contPhone) + "','" + SqlText (contEmail) + "','" + SqlText (website) + "'" +
                                ",'" + SqlText (add1) + "','" + SqlText (add2) + "','" + SqlText (add3) + "','" + SqlText (state) + "','" + SqlText (pincode) + "','" + SqlText (country) + "','" + SqlText (incTaxNo) + "','" + SqlText (compNumber) + "','" + SqlText (destPath) + "',1,(select count(*) = 0 or max(selected) = 1 from company_finyear where comp_id = '" + SqlText (compGUID) + "'))");
                    Globals.db.ExecuteNonQuery (strSql);
                    // Both calls run after the REPLACE, so the company row for this GUID already
                    // exists.
                    CreateFinanialYears (compGUID, strBooksFrom, endBooksAt);
                    UpdateCompanyGST (compGUID, compName);
                }
                // Runs once, only after every company has been written without an exception.
                UpdateCompanyCloud ();
                retVal = true;

            }
            catch ( Exception e ) {
                retVal = false;
                // The raw response is logged along with the exception, so the data that failed can
                // be inspected.
                Globals.writeLog ("getCompanies", strResp + "\r\n" + e.ToString ());
            }
            return retVal;
        }
        #endregion
    }
}
