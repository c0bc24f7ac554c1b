/*
 * Builds an XML voucher import request from a JSON quotation record, sends it and turns the reply
 * into a status string. The text from Envelope.InsertQuotation has its placeholders replaced
 * first. Item, tax and logistics entries are then appended in that order, and the closing tags
 * come last, so the template must end open inside the voucher element. The reply from ExecuteXml
 * goes into the class field strResp, which the catch block also logs.
 */
namespace BrariVia.TallyWs
{
    using System;
    using System.Linq;
    using System.Management;
    using System.Windows.Forms;


    partial class TallyXml
    {   

        /// <summary>
        /// Returns "SUCCESS" when the reply contains &lt;CREATED&gt;1&lt;/CREATED&gt;. It returns
        /// "FAIL," plus the first line error, or "FAIL," plus the exception text, otherwise. It
        /// returns an empty string when the reply has neither marker.
        /// </summary>
        public string InsertQuotation(string compName, string quotRecord)
        {
            string res = "";
            string strRequest = "";

            try
            {
                
                strRequest = Envelope.InsertQuotation;                        
                // Sales defaults: the party side is deemed positive and every item, tax and
                // logistics line is not. A purchase swaps both flags.
                string IsDeemed = "Yes";
                string IsDeemedTax = "No";
                bool isPurchase = false;

                // The record is read dynamically, so a missing field only fails when its .Value is
                // read, and that lands in the catch block.
                dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject(quotRecord);
                // The match is case-sensitive and may sit anywhere in the name, so "Purchase
                // Order" counts but "purchase" does not.
                if (data.voucherType.Value.ToString().Contains("Purchase"))
                {
                    isPurchase = true;
                    IsDeemed = "No";
                    IsDeemedTax = "Yes";
                }

                // string.Replace swaps every occurrence of a placeholder, not just the first.
                strRequest = strRequest.Replace("$$REPORT_NAME", "Vouchers");           
                strRequest = strRequest.Replace("$$VOUCHER_TYPE", XmlText(data.voucherType.Value));
                strRequest = strRequest.Replace("$$COMPANY_NAME", compName);           
                strRequest = strRequest.Replace("$$INVOICE_DATE", XmlText(data.invoiceDate.Value));
                strRequest = strRequest.Replace("$$REFERENCE", XmlText(data.id.Value.ToString()));           
                strRequest = strRequest.Replace("$$LEDGER_NAME", XmlText(data.ledgerName.Value));
                strRequest = strRequest.Replace("$$ADDRESS", XmlText(data.address.Value));
                strRequest = strRequest.Replace("$$STATE", XmlText(data.state.Value));
                strRequest = strRequest.Replace("$$COUNTRY", XmlText(data.country.Value));           
                strRequest = strRequest.Replace("$$GSTIN", XmlText(data.gstin.Value));
                strRequest = strRequest.Replace("$$ISDEEMED", IsDeemed);           
                strRequest = strRequest.Replace("$$VOUCHER_NUMBER", XmlText(data.voucherNumber.Value));
                strRequest = strRequest.Replace("$$NARRATION", XmlText(data.narration.Value));
                // The isPurchase flag goes to dynamicPurchaseAmount with every amount written: the
                // final total here and each item, allocation, tax and logistics amount below.
                strRequest = strRequest.Replace("$$FINAL_AMT", XmlText(dynamicPurchaseAmount(isPurchase, data.finalTotal.Value)));
                strRequest = strRequest.Replace("$$ISOPTIONAL", XmlText(data.isOptional.Value.ToString()));
                 

                // Adds one inventory entry per item. An empty items array adds none, and the
                // voucher is still sent.
                for (int itemIndex = 0; itemIndex < data.items.Count; itemIndex++)
                {
                    strRequest = strRequest + "<ALLINVENTORYENTRIES.LIST>" +
                           "<BASICUSERDESCRIPTION.LIST TYPE=\"String\">" +
                           " <BASICUSERDESCRIPTION>" + XmlText(data.items[itemIndex].itemDesc.Value) + "</BASICUSERDESCRIPTION>" +
                           "</BASICUSERDESCRIPTION.LIST>" +
                           "<ISDEEMEDPOSITIVE>" + IsDeemedTax + "</ISDEEMEDPOSITIVE>";

                    strRequest = strRequest + "<STOCKITEMNAME>" + XmlText(data.items[itemIndex].name.Value) + "</STOCKITEMNAME>";
                    strRequest = strRequest + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, data.items[itemIndex].amount.Value)) + "</AMOUNT>";
                    // The same stock count fills both the actual and the billed quantity.
                    strRequest = strRequest + "<ACTUALQTY>" + XmlText(data.items[itemIndex].stockPcs.Value.ToString()) + "</ACTUALQTY>";
                    strRequest = strRequest + "<BILLEDQTY>" + XmlText(data.items[itemIndex].stockPcs.Value.ToString()) + "</BILLEDQTY>";
                    strRequest = strRequest + "<RATE>" + XmlText(data.items[itemIndex].rate.Value) + "</RATE>";
                    strRequest = strRequest + "<ACCOUNTINGALLOCATIONS.LIST>";
                    // Every item's allocation uses the one salesLedger from the record, repeating
                    // that item's amount.
                    strRequest = strRequest + "<LEDGERNAME>" + XmlText(data.salesLedger.Value) + "</LEDGERNAME>";
                    strRequest = strRequest + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, data.items[itemIndex].amount.Value)) + "</AMOUNT>";
                    strRequest = strRequest + "</ACCOUNTINGALLOCATIONS.LIST>";
                    strRequest = strRequest + "<BATCHALLOCATIONS.LIST>";
                    // Batch and godown names are fixed. Order number and due date reuse the record
                    // id and invoice date.
                    strRequest = strRequest + "<BATCHNAME>Primary Batch</BATCHNAME>";
                    strRequest = strRequest + "<GODOWNNAME>Main Location</GODOWNNAME>";
                    strRequest = strRequest + "<ORDERNO>" + XmlText(data.id.Value) + "</ORDERNO>";
                    strRequest = strRequest + "<ORDERDUEDATE>" + XmlText(data.invoiceDate.Value) + "</ORDERDUEDATE>";
                    strRequest = strRequest + "</BATCHALLOCATIONS.LIST>";
                    strRequest = strRequest + "</ALLINVENTORYENTRIES.LIST>";
                }


                // Each tax entry becomes a separate ledger line carrying its rate in a UDF list.
                for (int taxIndex = 0; taxIndex < data.tax.Count; taxIndex++)
                    {
                        strRequest = strRequest + "<LEDGERENTRIES.LIST><ISDEEMEDPOSITIVE>" + IsDeemedTax + "</ISDEEMEDPOSITIVE>";
                        strRequest = strRequest + "<LEDGERNAME>" + XmlText(data.tax[taxIndex].ledgerName.Value) + "</LEDGERNAME>";
                        strRequest = strRequest + "<UDF:RATEOFINVOICETAX.LIST DESC='RATEOFINVOICETAX' ISLIST='YES'><UDF:RATEOFINVOICETAX DESC='RATEOFINVOICETAX'>" + XmlText(data.tax[taxIndex].taxRate.Value) + "</UDF:RATEOFINVOICETAX>";
                        strRequest = strRequest + "</UDF:RATEOFINVOICETAX.LIST>";
                 
                    strRequest = strRequest + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, data.tax[taxIndex].amount.Value)) + "</AMOUNT>";
                    // Every tax line takes the record's overall total as its assessable value.
                    strRequest = strRequest + "<VATASSESSABLEVALUE>" + XmlText(data.total.Value.ToString()) + "</VATASSESSABLEVALUE>";
                    strRequest = strRequest + "</LEDGERENTRIES.LIST>";

                }

                // Logistics charges become plain ledger lines with no rate.
                for (int logisticIndex = 0; logisticIndex < data.logistics.Count; logisticIndex++)
                {
                    strRequest = strRequest + "<LEDGERENTRIES.LIST><ISDEEMEDPOSITIVE>" + IsDeemedTax + "</ISDEEMEDPOSITIVE>";
                    strRequest = strRequest + "<LEDGERNAME>" + XmlText(data.logistics[logisticIndex].name.Value) + "</LEDGERNAME>";
                    strRequest = strRequest + "<AMOUNT>" + XmlText(dynamicPurchaseAmount(isPurchase, data.logistics[logisticIndex].amount.Value)) + "</AMOUNT>";
                    strRequest = strRequest + "</LEDGERENTRIES.LIST>";
                }

                // Closes the elements the template leaves open. This must follow all the appended
                // entries.
                strRequest = strRequest + "</VOUCHER></TALLYMESSAGE></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";

                // .Result blocks until ExecuteXml completes. A failure there surfaces as an
                // exception handled below.
                strResp = ExecuteXml(strRequest).Result;

                if (strResp.IndexOf("<CREATED>1</CREATED>") > -1) { res = "SUCCESS"; }
                else
                {
                    if (strResp.IndexOf("<LINEERROR>") > -1)
                    {
                        // The 11 skips the "<LINEERROR>" tag itself. For "<LINEERROR>Bad
                        // date</LINEERROR>", i points at "B" and n is 8, giving "FAIL,Bad date".
                        // Only the first error is read.
                        int i = strResp.IndexOf("<LINEERROR>") + 11;
                        int n = strResp.IndexOf("</LINEERROR>") - i;
                        res = "FAIL," + strResp.Substring(i, n);
                    }
                }
                return res;
            }
            catch (Exception ex)
            {                
                // If the failure came before the request was sent, strResp still holds whatever an
                // earlier call left there.
                Globals.writeLog("InsertInvoice", strResp + "\r\n" + ex.ToString());
                return "FAIL," + ex.ToString();
            }
        }     
    }
}
