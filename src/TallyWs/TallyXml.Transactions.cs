/*
 * Pulls transaction data for one company and date range from a remote XML service and copies it
 * into local SQL tables. Each public method follows the same path. It picks an envelope template,
 * fills its $$ placeholders and sends it through ExecuteXml, blocking on the result. It then
 * parses the reply into a DataSet, builds one INSERT statement and passes it to Globals.writeSql.
 * The methods share the class fields strXml, strResp, strSql, lastAlterIdTransaction and
 * isUpdated, so two of them should not run at the same time on one instance. Every exception is
 * caught and logged inside the method, so callers never see one thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using NLog;

namespace BrariVia.TallyWs
{
    partial class TallyXml
    {

        /// <summary>
        /// Replaces the stored voucher numbers for this machine, company and financial year with
        /// those in the reply. The matching _vchnumber rows are deleted first, then every returned
        /// guid/number pair is inserted. Unlike the methods below, it has no DELTA mode and does
        /// not touch lastAlterIdTransaction or isUpdated.
        /// </summary>
        public void p_trn_voucher_auto(string compId, string compName, int finyearId, string fromDate, string toDate)
        {
            try
            {
                // The template is copied into strXml fresh on each call, so placeholders filled by
                // an earlier call are never carried over. Replace substitutes every occurrence of
                // each token.
                strXml = Envelope.trn_voucher_auto;
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                // .Result blocks the calling thread until the request finishes. A faulted task
                // surfaces here as an exception, which the catch below logs.
                strResp = (ExecuteXml(strXml).Result);
                DataSet refDs = new DataSet();
                // The DataSet infers its tables from the shape of the reply. Both branches below
                // read tables and columns purely by position, so their order in the reply must
                // match the INSERT column lists.
                refDs.ReadXml(new XmlTextReader(new StringReader(strResp)));

                // A reply that parses to no tables ends the call here, before the delete, so the
                // existing voucher numbers stay as they were.
                if (refDs.Tables.Count < 1)
                {
                    return;
                }

                // A single table is treated as one record whose fields are its columns. Only row 0
                // is read.
                if (refDs.Tables.Count == 1)
                {
                    // compId and finyearId are written straight into the text, the same way as in
                    // the insert below, so the delete targets exactly the key the insert writes.
                    Globals.writeSql("delete from _vchnumber where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and finyearId=" + finyearId);
                    string guid, voucherNumber;
                    guid = refDs.Tables[0].Rows[0][0].ToString();
                    voucherNumber = refDs.Tables[0].Rows[0][1].ToString();
                    // In this branch both the guid and the voucher number pass through sqlLiteral
                    // before being placed between quotes.
                    strSql = "insert into _vchnumber(machine_id,comp_id,finyearId,guid,voucher_number) values(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + sqlLiteral(guid) + "','" + sqlLiteral(voucherNumber) + "')";
                    Globals.writeSql(strSql);

                }
                else
                {
                    // With several tables, each field sits in its own table. Tables[0] holds the
                    // guids and Tables[1] the numbers, and row i of each belongs to record i.
                    Globals.writeSql("delete from _vchnumber where machine_id = " + Globals.mId + " and comp_id='" + compId + "' and finyearId=" + finyearId);
                    StringBuilder sbSql = new StringBuilder("insert into _vchnumber(machine_id,comp_id,finyearId,guid,voucher_number) values");
                    // The row count of Tables[0] decides how many records are written. If
                    // Tables[1] has fewer rows, the loop throws and no insert is sent, because
                    // writeSql runs only after the loop.
                    for (int i = 0; i < refDs.Tables[0].Rows.Count; i++)
                    {
                        string guid = refDs.Tables[0].Rows[i][0].ToString();
                        // getStr receives the whole row of Tables[1], not a single column value.
                        string voucherNumber = getStr(refDs.Tables[1].Rows[i]);

                        // Each record becomes one parenthesised tuple followed by a comma, so all
                        // records go out in one multi-row INSERT.
                        sbSql.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + guid + "','" + voucherNumber + "'),");
                    }
                    // Drops the comma after the last tuple. For example, "values(7,...),(7,...),"
                    // becomes "values(7,...),(7,...)".
                    sbSql.Remove(sbSql.Length - 1, 1);
                    Globals.writeSql(sbSql.ToString());
                }

            }
            catch (Exception ex)
            {
                // strResp is a shared field. If ExecuteXml itself failed, the text logged here is
                // the reply left by an earlier call, not this one.
                Globals.writeLog("p_trn_voucher_auto", strResp + "\r\n" + ex.ToString());
            }
        }

        //trn_voucher---------------------------------------------
        public void p_trn_voucher(string compId, string compName, int finyearId, string fromDate, string toDate, string syncType)
        {
            // Inserts voucher header rows into trn_voucher. Nothing is deleted here before
            // inserting, so the rows are only appended.
            try
            {
                // Only the exact, case-sensitive text "DELTA" selects the incremental envelope.
                // Any other value, such as "delta" or "FULL", takes the full one. A null syncType
                // throws here and is logged by the catch.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_voucher_delta;
                    // The delta template receives the last known alter id from the shared field.
                    // For example, a value of 5210 turns every $$ALTER_ID into "5210".
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdTransaction.ToString());
                }
                else
                {
                    strXml = Envelope.trn_voucher;
                }
                // The date and company placeholders are filled in both modes, after the
                // mode-specific template has been chosen.
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = (ExecuteXml(strXml).Result);
                DataSet refDs = new DataSet();
                refDs.ReadXml(new XmlTextReader(new StringReader(strResp)));

                // A reply with no tables ends the call without writing anything and without
                // setting isUpdated.
                if (refDs.Tables.Count < 1)
                {
                    return;
                }

                if (refDs.Tables.Count == 1)
                {
                    // The fifteen values come from columns 0 to 14 of row 0, in this fixed order.
                    // A reply with fewer columns throws and nothing is written.
                    string guid, date, voucherType, _voucherType, voucherNumber, referenceNumber, narration, partyName, _partyName, placeOfSupply, isInvoice, isAccountingVoucher, isInventoryVoucher, isOrderVoucher;
                    int alterId;
                    guid = refDs.Tables[0].Rows[0][0].ToString();
                    // Convert.ToInt32 throws on empty or non-numeric text. A record without a
                    // usable alter id therefore aborts the whole call before any SQL is built.
                    alterId = Convert.ToInt32(refDs.Tables[0].Rows[0][1].ToString());
                    date = refDs.Tables[0].Rows[0][2].ToString();
                    voucherType = refDs.Tables[0].Rows[0][3].ToString();
                    _voucherType = refDs.Tables[0].Rows[0][4].ToString();
                    voucherNumber = refDs.Tables[0].Rows[0][5].ToString();
                    referenceNumber = refDs.Tables[0].Rows[0][6].ToString();
                    narration = refDs.Tables[0].Rows[0][7].ToString();
                    partyName = refDs.Tables[0].Rows[0][8].ToString();
                    _partyName = refDs.Tables[0].Rows[0][9].ToString();
                    placeOfSupply = refDs.Tables[0].Rows[0][10].ToString();
                    isInvoice = refDs.Tables[0].Rows[0][11].ToString();
                    isAccountingVoucher = refDs.Tables[0].Rows[0][12].ToString();
                    isInventoryVoucher = refDs.Tables[0].Rows[0][13].ToString();
                    isOrderVoucher = refDs.Tables[0].Rows[0][14].ToString();

                    // Only alterId goes in unquoted. Every other value, including the date and the
                    // four flag fields, is inserted as quoted text.
                    strSql = "insert into trn_voucher(machine_id,comp_id,finyearId,guid,alterid,date,voucher_type,_voucher_type,voucher_number,reference_number,narration,party_name,_party_name,place_of_supply,is_invoice,is_accounting_voucher,is_inventory_voucher,is_order_voucher) values(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + sqlLiteral(guid) + "'," + alterId + ",'" + sqlLiteral(date) + "','" + sqlLiteral(voucherType) + "','" + sqlLiteral(_voucherType) + "','" + sqlLiteral(voucherNumber) + "','" + sqlLiteral(referenceNumber) + "','" + sqlLiteral(narration) + "','" + sqlLiteral(partyName) + "','" + sqlLiteral(_partyName) + "','" + sqlLiteral(placeOfSupply) + "','" + sqlLiteral(isInvoice) + "','" + sqlLiteral(isAccountingVoucher) + "','" + sqlLiteral(isInventoryVoucher) + "','" + sqlLiteral(isOrderVoucher) + "')";
                    Globals.writeSql(strSql);
                    // isUpdated is set only after the statement has been passed to writeSql, and
                    // this method never resets it.
                    isUpdated = true;

                }
                else
                {
                    // Multi-table replies hold one table per field, each with one row per voucher.
                    // For voucher 3, Tables[0].Rows[3] holds its guid, Tables[1].Rows[3] its alter
                    // id and Tables[5].Rows[3] its number.
                    StringBuilder sbSql = new StringBuilder("insert into trn_voucher(machine_id,comp_id,finyearId,guid,alterid,date,voucher_type,_voucher_type,voucher_number,reference_number,narration,party_name,_party_name,place_of_supply,is_invoice,is_accounting_voucher,is_inventory_voucher,is_order_voucher) values");
                    for (int i = 0; i < refDs.Tables[0].Rows.Count; i++)
                    {
                        string guid, date, voucherType, _voucherType, voucherNumber, referenceNumber, narration, partyName, _partyName, placeOfSupply, isInvoice, isAccountingVoucher, isInventoryVoucher, isOrderVoucher;
                        int alterId;
                        guid = refDs.Tables[0].Rows[i][0].ToString();
                        // The alter id is read from column 0 of Tables[1] directly rather than
                        // through getStr. A bad value aborts the call before the insert is sent.
                        alterId = Convert.ToInt32(refDs.Tables[1].Rows[i][0].ToString());
                        date = getStr(refDs.Tables[2].Rows[i]);
                        voucherType = getStr(refDs.Tables[3].Rows[i]);
                        _voucherType = getStr(refDs.Tables[4].Rows[i]);
                        voucherNumber = getStr(refDs.Tables[5].Rows[i]);
                        referenceNumber = getStr(refDs.Tables[6].Rows[i]);
                        narration = getStr(refDs.Tables[7].Rows[i]);
                        partyName = getStr(refDs.Tables[8].Rows[i]);
                        _partyName = getStr(refDs.Tables[9].Rows[i]);
                        placeOfSupply = getStr(refDs.Tables[10].Rows[i]);
                        isInvoice = getStr(refDs.Tables[11].Rows[i]);
                        isAccountingVoucher = getStr(refDs.Tables[12].Rows[i]);
                        isInventoryVoucher = getStr(refDs.Tables[13].Rows[i]);
                        isOrderVoucher = getStr(refDs.Tables[14].Rows[i]);



                        // The tuple follows the column order of the statement header above. Adding
                        // a column means changing the header, the single-row insert, this tuple
                        // and the table index read for it.
                        sbSql.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + guid + "'," + alterId + ",'" + date + "','" + voucherType + "','" + _voucherType + "','" + voucherNumber + "','" + referenceNumber + "','" + narration + "','" + partyName + "','" + _partyName + "','" + placeOfSupply + "','" + isInvoice + "','" + isAccountingVoucher + "','" + isInventoryVoucher + "','" + isOrderVoucher + "'),");
                        // isUpdated becomes true as soon as one record has been appended. The
                        // statement itself is sent only after the loop.
                        isUpdated = true;
                    }
                    // Removes the comma left after the last tuple so the statement ends with ")".
                    sbSql.Remove(sbSql.Length - 1, 1);
                    Globals.writeSql(sbSql.ToString());
                }
            }
            catch (Exception ex)
            {
                // The method name is logged with the raw reply and the exception, which shows the
                // reply shape when a table or column index did not match.
                Globals.writeLog("p_trn_voucher", strResp + "\r\n" + ex.ToString());
            }
        }
        //trn_accounting------------------------------------------
        public void p_trn_accounting(string compId, string compName, int finyearId, string fromDate, string toDate, string syncType)
        {
            // Inserts ledger lines into trn_accounting. Each line carries the guid column that
            // p_trn_voucher also writes, plus a ledger pair, two amounts and a currency.
            try
            {
                // Mode selection works as in p_trn_voucher: only "DELTA" in exactly that case
                // picks the incremental template.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_accounting_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdTransaction.ToString());
                }
                else
                {
                    strXml = Envelope.trn_accounting;
                }
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = (ExecuteXml(strXml).Result);

                DataSet refDs = new DataSet();

                refDs.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // An empty reply writes nothing and leaves isUpdated as it was.
                if (refDs.Tables.Count < 1)
                {
                    return;
                }

                // A single table is read as one ledger line, taken from columns 0 to 5 of row 0.
                if (refDs.Tables.Count == 1)
                {
                    string guid, ledger, _ledger, currency;
                    double amount, amountForex;
                    guid = refDs.Tables[0].Rows[0][0].ToString();
                    ledger = refDs.Tables[0].Rows[0][1].ToString();
                    _ledger = refDs.Tables[0].Rows[0][2].ToString();
                    // After strToDouble converts the amounts, they are written with
                    // InvariantCulture. A value of 1234.5 therefore stays "1234.5" even where the
                    // current culture would print "1234,5", which inside a VALUES list would read
                    // as two values.
                    amount = strToDouble(refDs.Tables[0].Rows[0][3].ToString());
                    amountForex = strToDouble(refDs.Tables[0].Rows[0][4].ToString());
                    currency = refDs.Tables[0].Rows[0][5].ToString();

                    // The two amounts go in unquoted, while the guid, ledger names and currency
                    // are quoted.
                    strSql = "insert into trn_accounting(machine_id,comp_id,finyearId,guid,ledger,_ledger,amount,amount_forex,currency) values(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + sqlLiteral(guid) + "','" + sqlLiteral(ledger) + "','" + sqlLiteral(_ledger) + "'," + amount.ToString(CultureInfo.InvariantCulture) + "," + amountForex.ToString(CultureInfo.InvariantCulture) + ",'" + sqlLiteral(currency) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;

                }
                else
                {
                    StringBuilder sbSql = new StringBuilder("insert into trn_accounting(machine_id,comp_id,finyearId,guid,ledger,_ledger,amount,amount_forex,currency) values");
                    // There are six tables, one per field: guid, ledger, _ledger, amount, forex
                    // amount and currency, all indexed by the same record number i.
                    for (int i = 0; i < refDs.Tables[0].Rows.Count; i++)
                    {
                        string guid, ledger, _ledger, currency;
                        double amount, amountForex;
                        // Here the guid is also read through getStr, whereas p_trn_voucher reads
                        // column 0 of Tables[0] directly.
                        guid = getStr(refDs.Tables[0].Rows[i]);
                        ledger = getStr(refDs.Tables[1].Rows[i]);
                        _ledger = getStr(refDs.Tables[2].Rows[i]);
                        // Each amount passes through getStr and then strToDouble. A resulting
                        // double of -2500.75 is written as -2500.75.
                        amount = strToDouble(getStr(refDs.Tables[3].Rows[i]));
                        amountForex = strToDouble(getStr(refDs.Tables[4].Rows[i]));
                        currency = getStr(refDs.Tables[5].Rows[i]);

                        sbSql.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + guid + "','" + ledger + "','" + _ledger + "'," + amount.ToString(CultureInfo.InvariantCulture) + "," + amountForex.ToString(CultureInfo.InvariantCulture) + ",'" + currency + "'),");
                        isUpdated = true;
                    }
                    // Removes the trailing comma after the last tuple before the single statement
                    // is sent.
                    sbSql.Remove(sbSql.Length - 1, 1);
                    Globals.writeSql(sbSql.ToString());

                }
            }
            catch (Exception ex)
            {
                // Same logging as the other methods, under this method's name.
                Globals.writeLog("p_trn_accounting", strResp + "\r\n" + ex.ToString());
            }
        }

        //trn_inventory-------------------------------------------
        public void p_trn_inventory(string compId, string compName, int finyearId, string fromDate, string toDate, string syncType)
        {
            // Inserts stock item lines into trn_inventory. Each line has thirteen fields: item and
            // godown pairs, five numeric amounts, and tracking and order details.
            try
            {
                // "DELTA", matched exactly, picks the incremental template keyed on
                // lastAlterIdTransaction. Any other value takes the full one.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_inventory_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdTransaction.ToString());
                }
                else
                {
                    strXml = Envelope.trn_inventory;
                }
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = (ExecuteXml(strXml).Result);


                DataSet refDs = new DataSet();
                refDs.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // An empty reply writes nothing.
                if (refDs.Tables.Count < 1)
                {
                    return;
                }

                // A single table is read as one inventory line from columns 0 to 12 of row 0.
                // Columns 3 to 7 are numeric and the rest are text.
                if (refDs.Tables.Count == 1)
                {
                    string guid, item, _item, godown, _godown, trackingNumber, orderNumber, orderDuedate;
                    double quantity, rate, amount, additionalAmount, discountAmount;
                    guid = refDs.Tables[0].Rows[0][0].ToString();
                    item = refDs.Tables[0].Rows[0][1].ToString();
                    _item = refDs.Tables[0].Rows[0][2].ToString();
                    // Quantity, rate, amount, additional amount and discount, at positions 3 to 7,
                    // each go through strToDouble.
                    quantity = strToDouble(refDs.Tables[0].Rows[0][3].ToString());
                    rate = strToDouble(refDs.Tables[0].Rows[0][4].ToString());
                    amount = strToDouble(refDs.Tables[0].Rows[0][5].ToString());
                    additionalAmount = strToDouble(refDs.Tables[0].Rows[0][6].ToString());
                    discountAmount = strToDouble(refDs.Tables[0].Rows[0][7].ToString());
                    godown = refDs.Tables[0].Rows[0][8].ToString();
                    _godown = refDs.Tables[0].Rows[0][9].ToString();
                    trackingNumber = refDs.Tables[0].Rows[0][10].ToString();
                    orderNumber = refDs.Tables[0].Rows[0][11].ToString();
                    // The order due date is stored as the returned text, quoted, with no date
                    // conversion.
                    orderDuedate = refDs.Tables[0].Rows[0][12].ToString();


                    // All five numbers are formatted with InvariantCulture so that a decimal comma
                    // cannot split a value in the list.
                    strSql = "insert into trn_inventory(machine_id,comp_id,finyearId,guid,item,_item,quantity,rate,amount,additional_amount,discount_amount,godown,_godown,tracking_number,order_number,order_duedate) values(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + sqlLiteral(guid) + "','" + sqlLiteral(item) + "','" + sqlLiteral(_item) + "'," + quantity.ToString(CultureInfo.InvariantCulture) + "," + rate.ToString(CultureInfo.InvariantCulture) + "," + amount.ToString(CultureInfo.InvariantCulture) + "," + additionalAmount.ToString(CultureInfo.InvariantCulture) + "," + discountAmount.ToString(CultureInfo.InvariantCulture) + ",'" + sqlLiteral(godown) + "','" + sqlLiteral(_godown) + "','" + sqlLiteral(trackingNumber) + "','" + sqlLiteral(orderNumber) + "','" + sqlLiteral(orderDuedate) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;

                }
                else
                {
                    StringBuilder sbSql = new StringBuilder("insert into trn_inventory(machine_id,comp_id,finyearId,guid,item,_item,quantity,rate,amount,additional_amount,discount_amount,godown,_godown,tracking_number,order_number,order_duedate) values");
                    // Thirteen tables, one per field, each with row i belonging to inventory line
                    // i. The row count of Tables[0] sets how many lines are written.
                    for (int i = 0; i < refDs.Tables[0].Rows.Count; i++)
                    {
                        string guid, item, _item, godown, _godown, trackingNumber, orderNumber, orderDuedate;
                        double quantity, rate, amount, additionalAmount, discountAmount;
                        guid = getStr(refDs.Tables[0].Rows[i]);
                        item = getStr(refDs.Tables[1].Rows[i]);
                        _item = getStr(refDs.Tables[2].Rows[i]);
                        quantity = strToDouble(getStr(refDs.Tables[3].Rows[i]));
                        rate = strToDouble(getStr(refDs.Tables[4].Rows[i]));
                        amount = strToDouble(getStr(refDs.Tables[5].Rows[i]));
                        additionalAmount = strToDouble(getStr(refDs.Tables[6].Rows[i]));
                        discountAmount = strToDouble(getStr(refDs.Tables[7].Rows[i]));
                        godown = getStr(refDs.Tables[8].Rows[i]);
                        _godown = getStr(refDs.Tables[9].Rows[i]);
                        trackingNumber = getStr(refDs.Tables[10].Rows[i]);
                        orderNumber = getStr(refDs.Tables[11].Rows[i]);
                        orderDuedate = getStr(refDs.Tables[12].Rows[i]);

                        // The tuple keeps the column order of the header: five unquoted numbers
                        // between the item pair and the godown pair.
                        sbSql.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + guid + "','" + item + "','" + _item + "'," + quantity.ToString(CultureInfo.InvariantCulture) + "," + rate.ToString(CultureInfo.InvariantCulture) + "," + amount.ToString(CultureInfo.InvariantCulture) + "," + additionalAmount.ToString(CultureInfo.InvariantCulture) + "," + discountAmount.ToString(CultureInfo.InvariantCulture) + ",'" + godown + "','" + _godown + "','" + trackingNumber + "','" + orderNumber + "','" + orderDuedate + "'),");
                        isUpdated = true;
                    }
                    // Removes the final comma before the statement is sent.
                    sbSql.Remove(sbSql.Length - 1, 1);
                    Globals.writeSql(sbSql.ToString());
                }
            }
            catch (Exception ex)
            {
                // Logged under this method's name with the raw reply.
                Globals.writeLog("p_trn_inventory", strResp + "\r\n" + ex.ToString());
            }
        }

        //trn_cost_centre-----------------------------------------
        public void p_trn_cost_centre(string compId, string compName, int finyearId, string fromDate, string toDate, string syncType)
        {
            // Inserts cost-centre allocation lines into trn_cost_centre. Each line holds one
            // amount for a ledger and cost-centre pair.
            try
            {
                // "DELTA", matched exactly, selects the incremental template. Anything else
                // selects the full one.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_cost_centre_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdTransaction.ToString());
                }
                else
                {
                    strXml = Envelope.trn_cost_centre;
                }
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = (ExecuteXml(strXml).Result);


                DataSet refDs = new DataSet();
                refDs.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // An empty reply writes nothing.
                if (refDs.Tables.Count < 1)
                {
                    return;
                }

                // A single table is read as one allocation from columns 0 to 5 of row 0, with the
                // amount last.
                if (refDs.Tables.Count == 1)
                {
                    string guid, ledger, _ledger, costCentre, _costCentre;
                    double amount;
                    guid = refDs.Tables[0].Rows[0][0].ToString();
                    ledger = refDs.Tables[0].Rows[0][1].ToString();
                    _ledger = refDs.Tables[0].Rows[0][2].ToString();
                    costCentre = refDs.Tables[0].Rows[0][3].ToString();
                    _costCentre = refDs.Tables[0].Rows[0][4].ToString();
                    amount = strToDouble(refDs.Tables[0].Rows[0][5].ToString());

                    // Only the amount is unquoted. It closes the tuple, formatted with
                    // InvariantCulture.
                    strSql = "insert into trn_cost_centre(machine_id,comp_id,finyearId,guid,ledger,_ledger,costcentre,_costcentre,amount) values(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + sqlLiteral(guid) + "','" + sqlLiteral(ledger) + "','" + sqlLiteral(_ledger) + "','" + sqlLiteral(costCentre) + "','" + sqlLiteral(_costCentre) + "'," + amount.ToString(CultureInfo.InvariantCulture) + ")";
                    Globals.writeSql(strSql);
                    isUpdated = true;

                }
                else
                {
                    StringBuilder sbSql = new StringBuilder("insert into trn_cost_centre(machine_id,comp_id,finyearId,guid,ledger,_ledger,costcentre,_costcentre,amount) values");
                    // Six tables, one per field, indexed by allocation number i.
                    for (int i = 0; i < refDs.Tables[0].Rows.Count; i++)
                    {
                        string guid, ledger, _ledger, costCentre, _costCentre;
                        double amount;
                        // The guid is taken from column 0 of Tables[0] directly, as in
                        // p_trn_voucher.
                        guid = refDs.Tables[0].Rows[i][0].ToString();
                        ledger = getStr(refDs.Tables[1].Rows[i]);
                        _ledger = getStr(refDs.Tables[2].Rows[i]);
                        costCentre = getStr(refDs.Tables[3].Rows[i]);
                        _costCentre = getStr(refDs.Tables[4].Rows[i]);
                        amount = strToDouble(getStr(refDs.Tables[5].Rows[i]));

                        sbSql.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + guid + "','" + ledger + "','" + _ledger + "','" + costCentre + "','" + _costCentre + "'," + amount.ToString(CultureInfo.InvariantCulture) + "),");
                        isUpdated = true;
                    }
                    // Removes the trailing comma before sending.
                    sbSql.Remove(sbSql.Length - 1, 1);
                    Globals.writeSql(sbSql.ToString());

                }
            }
            catch (Exception ex)
            {
                // Logged under this method's name with the raw reply.
                Globals.writeLog("p_trn_cost_centre", strResp + "\r\n" + ex.ToString());
            }
        }

        //trn_bill------------------------------------------------
        public void p_trn_bill(string compId, string compName, int finyearId, string fromDate, string toDate, string syncType)
        {
            // Inserts bill allocation lines into trn_bill. Each line holds a ledger pair, a bill
            // name, an amount and a bill type.
            try
            {
                // Only the exact text "DELTA" uses the incremental template.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_bill_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdTransaction.ToString());
                }
                else
                {
                    strXml = Envelope.trn_bill;
                }
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = (ExecuteXml(strXml).Result);


                DataSet refDs = new DataSet();
                refDs.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // An empty reply writes nothing.
                if (refDs.Tables.Count < 1)
                {
                    return;
                }

                // A single table is read as one bill line from columns 0 to 5 of row 0.
                if (refDs.Tables.Count == 1)
                {
                    string guid, ledger, _ledger, name, billtype;
                    double amount;
                    guid = refDs.Tables[0].Rows[0][0].ToString();
                    ledger = refDs.Tables[0].Rows[0][1].ToString();
                    _ledger = refDs.Tables[0].Rows[0][2].ToString();
                    name = refDs.Tables[0].Rows[0][3].ToString();
                    amount = strToDouble(refDs.Tables[0].Rows[0][4].ToString());
                    // The bill type is the last column, at index 5, after the amount at index 4.
                    // The INSERT lists them in the same order.
                    billtype = refDs.Tables[0].Rows[0][5].ToString();

                    strSql = "insert into trn_bill(machine_id,comp_id,finyearId,guid,ledger,_ledger,name,amount,billtype) values(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + sqlLiteral(guid) + "','" + sqlLiteral(ledger) + "','" + sqlLiteral(_ledger) + "','" + sqlLiteral(name) + "'," + amount.ToString(CultureInfo.InvariantCulture) + ",'" + sqlLiteral(billtype) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;

                }
                else
                {
                    StringBuilder sbSql = new StringBuilder("insert into trn_bill(machine_id,comp_id,finyearId,guid,ledger,_ledger,name,amount,billtype) values");
                    // Six tables, one per field, indexed by bill line i.
                    for (int i = 0; i < refDs.Tables[0].Rows.Count; i++)
                    {
                        string guid, ledger, _ledger, name, billtype;
                        double amount;
                        guid = refDs.Tables[0].Rows[i][0].ToString();
                        ledger = getStr(refDs.Tables[1].Rows[i]);
                        _ledger = getStr(refDs.Tables[2].Rows[i]);
                        name = getStr(refDs.Tables[3].Rows[i]);
                        // The amount comes from Tables[4] and the bill type from Tables[5],
                        // matching the single-row column positions.
                        amount = strToDouble(getStr(refDs.Tables[4].Rows[i]));
                        billtype = getStr(refDs.Tables[5].Rows[i]);

                        sbSql.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + guid + "','" + ledger + "','" + _ledger + "','" + name + "'," + amount.ToString(CultureInfo.InvariantCulture) + ",'" + billtype + "'),");
                        isUpdated = true;
                    }
                    // Removes the trailing comma before sending.
                    sbSql.Remove(sbSql.Length - 1, 1);
                    Globals.writeSql(sbSql.ToString());

                }
            }
            catch (Exception ex)
            {
                // Logged under this method's name with the raw reply.
                Globals.writeLog("p_trn_bill", strResp + "\r\n" + ex.ToString());
            }
        }

        //trn_batch-----------------------------------------------
        public void p_trn_batch(string compId, string compName, int finyearId, string fromDate, string toDate, string syncType)
        {
            // Inserts batch lines into trn_batch. Each line has thirteen fields, including the
            // item, the source and destination godowns, tracking number, description and
            // discounts.
            try
            {
                // Only "DELTA", matched exactly, selects the incremental template.
                if (syncType.Equals("DELTA"))
                {
                    strXml = Envelope.trn_batch_delta;
                    strXml = strXml.Replace("$$ALTER_ID", lastAlterIdTransaction.ToString());
                }
                else
                {
                    strXml = Envelope.trn_batch;
                }
                strXml = strXml.Replace("$$FROMDATE", fromDate);
                strXml = strXml.Replace("$$TODATE", toDate);
                strXml = strXml.Replace("$$COMPANY_NAME", compName);

                strResp = (ExecuteXml(strXml).Result);


                DataSet refDs = new DataSet();
                refDs.ReadXml(new XmlTextReader(new StringReader(strResp)));
                // An empty reply writes nothing.
                if (refDs.Tables.Count < 1)
                {
                    return;
                }

                // A single table is read as one batch line from columns 0 to 12 of row 0.
                if (refDs.Tables.Count == 1)
                {
                    string guid, item, _item, name, godown, _godown, destinationGodown, _destinationGodown, trackingNumber, description, discounts;
                    double quantity, amount;
                    guid = refDs.Tables[0].Rows[0][0].ToString();
                    item = refDs.Tables[0].Rows[0][1].ToString();
                    _item = refDs.Tables[0].Rows[0][2].ToString();
                    name = refDs.Tables[0].Rows[0][3].ToString();
                    quantity = strToDouble(refDs.Tables[0].Rows[0][4].ToString());
                    amount = strToDouble(refDs.Tables[0].Rows[0][5].ToString());
                    godown = refDs.Tables[0].Rows[0][6].ToString();
                    _godown = refDs.Tables[0].Rows[0][7].ToString();
                    destinationGodown = refDs.Tables[0].Rows[0][8].ToString();
                    _destinationGodown = refDs.Tables[0].Rows[0][9].ToString();
                    trackingNumber = refDs.Tables[0].Rows[0][10].ToString();
                    // Position 12 of the reply is the description and position 11 the discounts,
                    // the reverse of their order in the INSERT column list. The variables bridge
                    // the two orders, so swapping these indexes would store each value in the
                    // other column.
                    description = refDs.Tables[0].Rows[0][12].ToString();
                    discounts = refDs.Tables[0].Rows[0][11].ToString();

                    // Quantity and amount are the only unquoted values. The space before the
                    // discounts quote is ordinary SQL whitespace.
                    strSql = "insert into trn_batch(machine_id,comp_id,finyearId,guid,item,_item,name,quantity,amount,godown,_godown,destination_godown,_destination_godown,tracking_number, description, discounts) values(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + sqlLiteral(guid) + "','" + sqlLiteral(item) + "','" + sqlLiteral(_item) + "','" + sqlLiteral(name) + "'," + quantity.ToString(CultureInfo.InvariantCulture) + "," + amount.ToString(CultureInfo.InvariantCulture) + ",'" + sqlLiteral(godown) + "','" + sqlLiteral(_godown) + "','" + sqlLiteral(destinationGodown) + "','" + sqlLiteral(_destinationGodown) + "','" + sqlLiteral(trackingNumber) + "','" + sqlLiteral(description) + "', '" + sqlLiteral(discounts) + "')";
                    Globals.writeSql(strSql);
                    isUpdated = true;

                }
                else
                {
                    StringBuilder sbSql = new StringBuilder("insert into trn_batch(machine_id,comp_id,finyearId,guid,item,_item,name,quantity,amount,godown,_godown,destination_godown,_destination_godown,tracking_number, description, discounts) values");
                    // Thirteen tables, one per field, with row i of each belonging to batch line
                    // i.
                    for (int i = 0; i < refDs.Tables[0].Rows.Count; i++)
                    {
                        string guid, item, _item, name, godown, _godown, destinationGodown, _destinationGodown, trackingNumber, description, discounts;
                        double quantity, amount;
                        guid = refDs.Tables[0].Rows[i][0].ToString();
                        item = getStr(refDs.Tables[1].Rows[i]);
                        _item = getStr(refDs.Tables[2].Rows[i]);
                        name = getStr(refDs.Tables[3].Rows[i]);
                        quantity = strToDouble(getStr(refDs.Tables[4].Rows[i]));
                        amount = strToDouble(getStr(refDs.Tables[5].Rows[i]));
                        godown = getStr(refDs.Tables[6].Rows[i]);
                        _godown = getStr(refDs.Tables[7].Rows[i]);
                        destinationGodown = getStr(refDs.Tables[8].Rows[i]);
                        _destinationGodown = getStr(refDs.Tables[9].Rows[i]);
                        trackingNumber = getStr(refDs.Tables[10].Rows[i]);
                        // The same crossed order as the single-row branch: Tables[12] feeds the
                        // description and Tables[11] the discounts.
                        description = getStr(refDs.Tables[12].Rows[i]);
                        discounts = getStr(refDs.Tables[11].Rows[i]);

                        // The tuple ends with the description and then the discounts, matching the
                        // header column order.
                        sbSql.Append("(" + Globals.mId + ",'" + compId + "'," + finyearId + ",'" + guid + "','" + item + "','" + _item + "','" + name + "'," + quantity.ToString(CultureInfo.InvariantCulture) + "," + amount.ToString(CultureInfo.InvariantCulture) + ",'" + godown + "','" + _godown + "','" + destinationGodown + "','" + _destinationGodown + "','" + trackingNumber + "','" + description + "', '" + discounts + "'),");
                        isUpdated = true;
                    }
                    // Removes the trailing comma before the single multi-row statement is sent.
                    sbSql.Remove(sbSql.Length - 1, 1);
                    Globals.writeSql(sbSql.ToString());
                }
            }
            catch (Exception ex)
            {
                // Logged under this method's name with the raw reply.
                Globals.writeLog("p_trn_batch", strResp + "\r\n" + ex.ToString());
            }


        }


    }
}
