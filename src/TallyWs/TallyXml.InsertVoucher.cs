/*
 * Builds a voucher-import request from a JSON record by filling placeholders in an envelope
 * template, sends it through ExecuteXml, and turns the reply into a status string. Each JSON value
 * is XML-escaped before substitution, and the two POSITIVE flags depend on whether the voucher
 * type is payment. The result is "SUCCESS", "FAIL," plus the first LINEERROR text, "FAIL," plus
 * the exception text, or an empty string when the reply holds neither marker.
 */
using System.Net.Http;
using Newtonsoft.Json;
using System;
using System.Security;

namespace BrariVia.TallyWs
{
    partial class TallyXml
    {
        /// <summary>
        /// Converts the value to text and escapes XML special characters, so a narration containing
        /// &amp; or &lt; stays text inside its element instead of altering the markup.
        /// </summary>
        private static string XmlText(object value)
        {
            return SecurityElement.Escape(Convert.ToString(value));
        }

        public string InsertVoucher(string compName, string vouRecord)
        {
            string retMsg = "";
            string strResp = "";
            try
            {
                // A missing field or invalid JSON throws, and the catch below turns that into a
                // FAIL message.
                dynamic vouData = JsonConvert.DeserializeObject(vouRecord);
                strResp = Envelope.InsertVoucher;
                strResp = strResp.Replace("$$REPORT_NAME", "Vouchers");
                strResp = strResp.Replace("$$VOUCHER_TYPE", XmlText(vouData.voucherType.Value));
                strResp = strResp.Replace("$$COMPANY_NAME", XmlText(compName));
                strResp = strResp.Replace("$$VOUCHER_DATE", XmlText(vouData.voucherDate.Value));
                strResp = strResp.Replace("$$REFERENCE", XmlText((vouData.id.Value).ToString()));
                strResp = strResp.Replace("$$LEDGER_NAME", XmlText(vouData.ledgerName.Value));
                strResp = strResp.Replace("$$VOUCHER_NUMBER", XmlText(vouData.voucherNumber.Value));
                strResp = strResp.Replace("$$NARRATION", XmlText(vouData.narration.Value));
                strResp = strResp.Replace("$$AMOUNT", XmlText((vouData.ledgerAmount.Value).ToString()));
                strResp = strResp.Replace("$$PAYMENT_MODE", XmlText((vouData.paymentMode.Value).ToString()));
                strResp = strResp.Replace("$$PAYMODE_AMT", XmlText((vouData.paymentModeAmount.Value).ToString()));
                strResp = strResp.Replace("$$ISOPTIONAL", XmlText((vouData.isOptional.Value).ToString()));
                // The match ignores case, so "Payment" gives POSITIVE_A=Yes and POSITIVE_B=No, and
                // any other type swaps them.
                if((vouData.voucherType.Value).ToLower() == "payment")
                {
                    strResp = strResp.Replace("$$POSITIVE_A", "Yes");
                    strResp = strResp.Replace("$$POSITIVE_B", "No");
                }
                else
                {
                    strResp = strResp.Replace("$$POSITIVE_A", "No");
                    strResp = strResp.Replace("$$POSITIVE_B", "Yes");
                }


                // The closing tags are appended after substitution, which implies the template
                // ends with the voucher element still open.
                strResp = strResp + "</VOUCHER></TALLYMESSAGE></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
                // Result blocks until the request finishes, and a failed request is raised as an
                // exception that lands in the catch below.
                strResp = ExecuteXml(strResp).Result;
                if (strResp.IndexOf("<CREATED>1</CREATED>") > -1)
                {
                    retMsg = "SUCCESS";
                }
                else if(strResp.IndexOf("<LINEERROR>") > -1)
                {
                    // 11 is the length of "<LINEERROR>", so for "<LINEERROR>Bad</LINEERROR>" p
                    // points at "B" and the result is "FAIL,Bad".
                    int p = strResp.IndexOf("<LINEERROR>") + 11;
                    int newlength = strResp.IndexOf("</LINEERROR>") - p;
                    retMsg = "FAIL," + strResp.Substring(p, newlength);
                }
                return retMsg;
            }
            catch (Exception ex)
            {
                // strResp holds either the filled template or the server reply, depending on which
                // step threw, so the log shows how far the call got.
                Globals.writeLog("InsertInvoice", strResp + "\r\n" + ex.ToString());
                return "FAIL," + ex.ToString();
            }

        }
    }
}
