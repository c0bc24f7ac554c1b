/*
 * Turns an invoice or purchase record given as JSON into a Tally import envelope, sends it, and
 * reduces the reply to a short status string. The envelope template from Envelope.InsertInvoice
 * has its placeholders filled with header fields, then gets one inventory entry per item, one
 * ledger entry per tax line and per logistics charge, and its closing tags. The voucher direction
 * decided up front sets every ISDEEMEDPOSITIVE flag and is passed to dynamicPurchaseAmount for
 * each amount. The reply text goes into strResp, which is not declared in this method, so the
 * catch block can log whatever response it holds.
 */
using System;
using System.Linq;
using System.Windows;
using BrariVia;
using Newtonsoft.Json;

namespace BrariVia.TallyWs
{
    partial class TallyXml
    {
        public String InsertInvoice(String compName,String invRecord)
        {
            // Stays empty unless the reply shows a created voucher or a line error, so a reply
            // with neither marker returns the empty string.
            String strResponse = "";
            String strSalesXml = "";
            try
            {
                dynamic jobj = JsonConvert.DeserializeObject(invRecord);
                strSalesXml = Envelope.InsertInvoice;
                String isPositive = "Yes";
                String isNegative = "No";
                Boolean isPurchase = false;
                // The check is case-sensitive and matches anywhere in the name, so "Purchase" or
                // "Purchase Return" flips the flags, while "purchase" leaves them as for a sale.
                // The party side takes isPositive and every appended entry takes isNegative.
                if (jobj["voucherType"].Value.ToString().Contains("Purchase"))
                {
                    isPurchase = true;
                    isPositive = "No";
                    isNegative = "Yes";
                }
                // String.Replace swaps every occurrence of a placeholder, not just the first.
                strSalesXml = strSalesXml.Replace("$$REPORT_NAME", "Vouchers");
                strSalesXml = strSalesXml.Replace("$$VOUCHER_TYPE", XmlText(jobj["voucherType"].Value));
                strSalesXml = strSalesXml.Replace("$$COMPANY_NAME", compName);
                strSalesXml = strSalesXml.Replace("$$INVOICE_DATE", XmlText(jobj["invoiceDate"].Value));
                strSalesXml = strSalesXml.Replace("$$REFERENCE", XmlText(jobj["id"].Value.ToString()));
                strSalesXml = strSalesXml.Replace("$$LEDGER_NAME", XmlText(jobj["ledgerName"].Value));
                strSalesXml = strSalesXml.Replace("$$ISDEEMED", isPositive);
                strSalesXml = strSalesXml.Replace("$$ADDRESS", XmlText(jobj["address"].Value));
                strSalesXml = strSalesXml.Replace("$$STATE", XmlText(jobj["state"].Value));
                strSalesXml = strSalesXml.Replace("$$COUNTRY", XmlText(jobj["country"].Value));
                strSalesXml = strSalesXml.Replace("$$GSTIN", XmlText(jobj["gstin"].Value));
                strSalesXml = strSalesXml.Replace("$$VOUCHER_NUMBER", XmlText(jobj["voucherNumber"].Value));
                strSalesXml = strSalesXml.Replace("$$NARRATION", XmlText(jobj["narration"].Value));
                strSalesXml = strSalesXml.Replace("$$FINAL_AMT", XmlText(dynamicPurchaseAmount(isPurchase, jobj["finalTotal"].Value.ToString())));
                strSalesXml = strSalesXml.Replace("$$ISOPTIONAL", XmlText(jobj["isOptional"].Value.ToString()));
                // The appended entries must land inside the VOUCHER element, which stays open in
                // the template until the closing tags at the end.
                for (int j = 0; j < jobj["items"].Count; j++)
                {
                    strSalesXml = strSalesXml + "<ALLINVENTORYENTRIES.LIST><BASICUSERDESCRIPTION.LIST TYPE=\"String\"> <BASICUSERDESCRIPTION>" + XmlText(jobj["items"][j]["itemDesc"].Value) + "</BASICUSERDESCRIPTION></BASICUSERDESCRIPTION.LIST><ISDEEMEDPOSITIVE>" + isNegative + "</ISDEEMEDPOSITIVE>";
                    strSalesXml = strSalesXml + "<STOCKITEMNAME>" + XmlText(jobj["items"][j]["name"].Value) + "</STOCKITEMNAME>";
                    strSalesXml = strSalesXml + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, jobj["items"][j]["amount"].Value.ToString())) + "</AMOUNT>";
                    strSalesXml = strSalesXml + "<ACTUALQTY>" + XmlText(jobj["items"][j]["stockPcs"].Value.ToString()) + "</ACTUALQTY>";
                    strSalesXml = strSalesXml + "<BILLEDQTY>" + XmlText(jobj["items"][j]["stockPcs"].Value.ToString()) + "</BILLEDQTY>";
                    strSalesXml = strSalesXml + "<RATE>" + XmlText(jobj["items"][j]["rate"].Value) + "</RATE>";
                    strSalesXml += "<ACCOUNTINGALLOCATIONS.LIST>";
                    strSalesXml = strSalesXml + "<LEDGERNAME>" + XmlText(jobj["salesLedger"].Value) + "</LEDGERNAME>";
                    strSalesXml = strSalesXml + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, jobj["items"][j]["amount"].Value.ToString())) + "</AMOUNT>";
                    strSalesXml += "</ACCOUNTINGALLOCATIONS.LIST>";
                    strSalesXml += "<BATCHALLOCATIONS.LIST>";
                    // Every item line gets the same fixed batch and godown names, with the record
                    // id as order number and the invoice date as due date.
                    strSalesXml += "<BATCHNAME>Primary Batch</BATCHNAME>";
                    strSalesXml += "<GODOWNNAME>Main Location</GODOWNNAME>";
                    strSalesXml = strSalesXml + "<ORDERNO>" + XmlText(jobj["id"].Value) + "</ORDERNO>";
                    strSalesXml = strSalesXml + "<ORDERDUEDATE>" + XmlText(jobj["invoiceDate"].Value) + "</ORDERDUEDATE>";
                    strSalesXml += "</BATCHALLOCATIONS.LIST>";
                    strSalesXml += "</ALLINVENTORYENTRIES.LIST>";
                }
                for (int i = 0; i < jobj["tax"].Count; i++)
                {
                    strSalesXml = strSalesXml + "<LEDGERENTRIES.LIST><ISDEEMEDPOSITIVE>" + isNegative + "</ISDEEMEDPOSITIVE>";
                    strSalesXml = strSalesXml + "<LEDGERNAME>" + XmlText(jobj["tax"][i]["name"].Value) + "</LEDGERNAME>";
                    strSalesXml += "<UDF:RATEOFINVOICETAX.LIST DESC='RATEOFINVOICETAX' ISLIST='YES'><UDF:RATEOFINVOICETAX DESC='RATEOFINVOICETAX'>";
                    strSalesXml = strSalesXml + XmlText(jobj["tax"][i]["taxRate"].Value) + "</UDF:RATEOFINVOICETAX>";
                    strSalesXml += "</UDF:RATEOFINVOICETAX.LIST>";
                    strSalesXml = strSalesXml + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, jobj["tax"][i]["amount"].Value.ToString())) + "</AMOUNT>";
                    // Each tax line carries the record-wide "total" as its assessable value, not a
                    // per-tax figure.
                    strSalesXml = strSalesXml + "<VATASSESSABLEVALUE>" + XmlText(jobj["total"].Value.ToString()) + "</VATASSESSABLEVALUE>";
                    strSalesXml += "</LEDGERENTRIES.LIST>";
                }
                for (int k = 0; k < jobj["logistics"].Count; k++)
                {
                    strSalesXml = strSalesXml + "<LEDGERENTRIES.LIST><ISDEEMEDPOSITIVE>" + isNegative + "</ISDEEMEDPOSITIVE>";
                    strSalesXml = strSalesXml + "<LEDGERNAME>" + XmlText(jobj["logistics"][k]["name"].Value) + "</LEDGERNAME>";
                    strSalesXml = strSalesXml + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, jobj["logistics"][k]["amount"].Value.ToString())) + "</AMOUNT>";
                    strSalesXml += "</LEDGERENTRIES.LIST>";
                }
                // Closes, in order, the elements the template left open.
                strSalesXml += "</VOUCHER></TALLYMESSAGE></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
                // Reading Result blocks this thread until the request finishes.
                strResp = ExecuteXml(strSalesXml).Result;
                // A reply with <CREATED>1</CREATED> counts as success. Otherwise the text of the
                // first LINEERROR element becomes the message.
                if (strResp.IndexOf("<CREATED>1</CREATED>") > -1)
                {
                    strResponse = "SUCCESS";
                }
                else {
                    if (strResp.IndexOf("<LINEERROR>") > -1) {
                        // Adding 11 skips the "<LINEERROR>" tag itself. For
                        // "<LINEERROR>Bad</LINEERROR>", the text starts at 11 and the closing tag
                        // at 14.
                        int sIndex = strResp.IndexOf("<LINEERROR>") + 11;
                        // This is a length, not an end index. In the example it is 14 - 11 = 3, so
                        // Substring yields "Bad".
                        int eIndex = strResp.IndexOf("</LINEERROR>") - sIndex;
                        strResponse = "FAIL," + strResp.Substring(sIndex, eIndex);
                    }
                }
                return strResponse;
            }
            catch (Exception ex)
            {
                // Malformed JSON, or a key absent from the record, makes the dynamic member access
                // throw and ends here.
                Globals.writeLog("InsertInvoice", strResp + "\r\n" + ex.ToString());
                // Uses the same "FAIL," prefix as a line error, so callers can test one prefix for
                // either kind of failure.
                return "FAIL,"+ex.ToString();
            }
        }
    }
}
