/*
 * Builds a ledger import request from a JSON party record, sends it through ExecuteXml and turns
 * the reply into a status string: "SUCCESS", "FAIL,<reason>", or an empty string when the reply
 * has neither a created/altered count of 1 nor a line error. The reply is kept in the shared
 * strResp field so the catch block can log it.
 */
using System;
using System.Security;
using Newtonsoft.Json;

namespace BrariVia.TallyWs
{
    internal partial class TallyXml
    {
        public string InsertParty(string compName, string partyRecord)
        {
            string status = "";
            string str = "";

            try
            {
                dynamic partyData = JsonConvert.DeserializeObject(partyRecord);

                str = Envelope.InsertParty;

                // Every field passes through SecurityElement.Escape, so characters such as & or <
                // become XML entities instead of breaking the envelope.
                str = str.Replace("$$REPORT_NAME", "All Masters").Replace("$$LEDGER_NAME", EscapeLedgerField(partyData.partyName.Value))
                .Replace("$$ADDRESS1", EscapeLedgerField(partyData.address.Value)).Replace("$$ADDRESS2", EscapeLedgerField(partyData.address1.Value))
                .Replace("$$ADDRESS3", EscapeLedgerField(partyData.address2.Value))
                .Replace("$$LEDGER_EMAIL", EscapeLedgerField(partyData.email.Value)).Replace("$$LEDGER_MOBILE", EscapeLedgerField(partyData.mobileNo.Value))
                .Replace("$$LEDGER_STATE", EscapeLedgerField(partyData.state.Value)).Replace("$$LEDGER_PINCODE", EscapeLedgerField(partyData.pincode.Value))
                .Replace("$$LEDGER_COUNTRY", EscapeLedgerField(partyData.country.Value))
                .Replace("$$LEDGER_GSTIN", EscapeLedgerField(partyData.gstNumber.Value));

                // Closes the tags that the template leaves open.
                str += "</TALLYMESSAGE></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";

                // Result blocks until the request completes.
                strResp = ExecuteXml(str).Result;

                if (strResp.IndexOf("<CREATED>1</CREATED>") > -1 || strResp.IndexOf("<ALTERED>1</ALTERED>") > -1)
                {
                    status = "SUCCESS";
                }
                else if (strResp.IndexOf("<LINEERROR>") > -1)
                {
                    //LINEERROR
                    int start = (strResp.IndexOf("<LINEERROR>") + 11);
                    int length = (strResp.IndexOf("</LINEERROR>") - start);
                    status = "FAIL," + strResp.Substring(start, length);
                }

                return status;
            }
            catch (Exception ex)
            {
                Globals.writeLog("InsertInvoice", strResp + "\r\n" + ex.ToString());
                return "FAIL," + ex.ToString();
            }
        }

        /// <summary>
        /// A null value stays null; any other value is converted with ToString and then escaped.
        /// </summary>
        private static string EscapeLedgerField(object value)
        {
            return value == null ? null : SecurityElement.Escape(value.ToString());
        }
    }
}
