namespace BrariVia.TallyWs
{
    using System;
    using System.Linq;
    using System.Management;
    using System.Windows.Forms;


    partial class TallyXml
    {   

        public string InsertQuotation(string compName, string quotRecord)
        {
            string res = "";
            string strRequest = "";

            try
            {
                
                strRequest = Envelope.InsertQuotation;                        
                string IsDeemed = "Yes";
                string IsDeemedTax = "No";
                bool isPurchase = false;

                dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject(quotRecord);
                if (data.voucherType.Value.ToString().Contains("Purchase"))
                {
                    isPurchase = true;
                    IsDeemed = "No";
                    IsDeemedTax = "Yes";
                }

                strRequest = strRequest.Replace("$$REPORT_NAME", "Vouchers");           
                strRequest = strRequest.Replace("$$VOUCHER_TYPE", data.voucherType.Value);
                strRequest = strRequest.Replace("$$COMPANY_NAME", compName);           
                strRequest = strRequest.Replace("$$INVOICE_DATE", data.invoiceDate.Value);
                strRequest = strRequest.Replace("$$REFERENCE", data.id.Value.ToString());           
                strRequest = strRequest.Replace("$$LEDGER_NAME", data.ledgerName.Value);
                strRequest = strRequest.Replace("$$ADDRESS", data.address.Value);
                strRequest = strRequest.Replace("$$STATE", data.state.Value);
                strRequest = strRequest.Replace("$$COUNTRY", data.country.Value);           
                strRequest = strRequest.Replace("$$GSTIN", data.gstin.Value);
                strRequest = strRequest.Replace("$$ISDEEMED", IsDeemed);           
                strRequest = strRequest.Replace("$$VOUCHER_NUMBER", data.voucherNumber.Value);
                strRequest = strRequest.Replace("$$NARRATION", data.narration.Value);
                strRequest = strRequest.Replace("$$FINAL_AMT", dynamicPurchaseAmount(isPurchase, data.finalTotal.Value));
                strRequest = strRequest.Replace("$$ISOPTIONAL", data.isOptional.Value.ToString());
                 

                for (int itemIndex = 0; itemIndex < data.items.Count; itemIndex++)
                {
                    strRequest = strRequest + "<ALLINVENTORYENTRIES.LIST>" +
                           "<BASICUSERDESCRIPTION.LIST TYPE=\"String\">" +
                           " <BASICUSERDESCRIPTION>" + data.items[itemIndex].itemDesc.Value + "</BASICUSERDESCRIPTION>" +
                           "</BASICUSERDESCRIPTION.LIST>" +
                           "<ISDEEMEDPOSITIVE>" + IsDeemedTax + "</ISDEEMEDPOSITIVE>";

                    strRequest = strRequest + "<STOCKITEMNAME>" + data.items[itemIndex].name.Value + "</STOCKITEMNAME>";
                    strRequest = strRequest + "<AMOUNT>" + dynamicPurchaseAmount(isPurchase, data.items[itemIndex].amount.Value) + "</AMOUNT>";
                    strRequest = strRequest + "<ACTUALQTY>" + data.items[itemIndex].stockPcs.Value.ToString() + "</ACTUALQTY>";
                    strRequest = strRequest + "<BILLEDQTY>" + data.items[itemIndex].stockPcs.Value.ToString() + "</BILLEDQTY>";
                    strRequest = strRequest + "<RATE>" + data.items[itemIndex].rate.Value + "</RATE>";
                    strRequest = strRequest + "<ACCOUNTINGALLOCATIONS.LIST>";
                    strRequest = strRequest + "<LEDGERNAME>" + data.salesLedger.Value + "</LEDGERNAME>";
                    strRequest = strRequest + "<AMOUNT>" + dynamicPurchaseAmount(isPurchase, data.items[itemIndex].amount.Value) + "</AMOUNT>";
                    strRequest = strRequest + "</ACCOUNTINGALLOCATIONS.LIST>";
                    strRequest = strRequest + "<BATCHALLOCATIONS.LIST>";
                    strRequest = strRequest + "<BATCHNAME>Primary Batch</BATCHNAME>";
                    strRequest = strRequest + "<GODOWNNAME>Main Location</GODOWNNAME>";
                    strRequest = strRequest + "<ORDERNO>" + data.id.Value + "</ORDERNO>";
                    strRequest = strRequest + "<ORDERDUEDATE>" + data.invoiceDate.Value + "</ORDERDUEDATE>";
                    strRequest = strRequest + "</BATCHALLOCATIONS.LIST>";
                    strRequest = strRequest + "</ALLINVENTORYENTRIES.LIST>";
                }


                for (int taxIndex = 0; taxIndex < data.tax.Count; taxIndex++)
                    {
                        strRequest = strRequest + "<LEDGERENTRIES.LIST><ISDEEMEDPOSITIVE>" + IsDeemedTax + "</ISDEEMEDPOSITIVE>";
                        strRequest = strRequest + "<LEDGERNAME>" + data.tax[taxIndex].ledgerName.Value + "</LEDGERNAME>";
                        strRequest = strRequest + "<UDF:RATEOFINVOICETAX.LIST DESC='RATEOFINVOICETAX' ISLIST='YES'><UDF:RATEOFINVOICETAX DESC='RATEOFINVOICETAX'>" + data.tax[taxIndex].taxRate.Value + "</UDF:RATEOFINVOICETAX>";
                        strRequest = strRequest + "</UDF:RATEOFINVOICETAX.LIST>";
                 
                    strRequest = strRequest + "<AMOUNT>" + dynamicPurchaseAmount(isPurchase, data.tax[taxIndex].amount.Value) + "</AMOUNT>";
                    strRequest = strRequest + "<VATASSESSABLEVALUE>" + data.total.Value.ToString() + "</VATASSESSABLEVALUE>";
                    strRequest = strRequest + "</LEDGERENTRIES.LIST>";

                }

                for (int logisticIndex = 0; logisticIndex < data.logistics.Count; logisticIndex++)
                {
                    strRequest = strRequest + "<LEDGERENTRIES.LIST><ISDEEMEDPOSITIVE>" + IsDeemedTax + "</ISDEEMEDPOSITIVE>";
                    strRequest = strRequest + "<LEDGERNAME>" + data.logistics[logisticIndex].name.Value + "</LEDGERNAME>";
                    strRequest = strRequest + "<AMOUNT>" + dynamicPurchaseAmount(isPurchase, data.logistics[logisticIndex].amount.Value) + "</AMOUNT>";
                    strRequest = strRequest + "</LEDGERENTRIES.LIST>";
                }

                strRequest = strRequest + "</VOUCHER></TALLYMESSAGE></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";

                strResp = ExecuteXml(strRequest).Result;

                if (strResp.IndexOf("<CREATED>1</CREATED>") > -1) { res = "SUCCESS"; }
                else
                {
                    if (strResp.IndexOf("<LINEERROR>") > -1)
                    {
                        int i = strResp.IndexOf("<LINEERROR>") + 11;
                        int n = strResp.IndexOf("</LINEERROR>") - i;
                        res = "FAIL," + strResp.Substring(i, n);
                    }
                }
                return res;
            }
            catch (Exception ex)
            {                
                Globals.writeLog("InsertInvoice", strResp + "\r\n" + ex.ToString());
                return "FAIL," + ex.ToString();
            }
        }     
    }
}
