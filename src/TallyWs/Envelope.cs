/*
 * Every request text is built once, in static initializers, from a few string builders. Report
 * turns a dotted route and tag/formula pairs into a TDL report, Collection turns method names into
 * a collection export, and both are wrapped by Export. Static fields initialize in textual order,
 * so the field arrays must stay above the public fields that use them. Most master and line
 * reports are built twice, the second time with the Delta filter. Import templates are plain
 * concatenated constants. Only the $$ placeholders remain for callers to fill.
 */
using System.Collections.Generic;
using System.Text;

namespace BrariVia.TallyWs
{
    /// <summary>
    /// The XML requests sent to Tally's HTTP port. The TallyXml methods replace the $$ names
    /// ($$COMPANY_NAME, $$FROMDATE, $$TODATE, $$ALTER_ID, $$COLLTYPE and the import values).
    /// Table exports are TDL reports: a part repeats a line over a collection (nested parts
    /// explode into sub-collections through a blank field), and each field of the last line comes
    /// back as one flat element, in the order the callers read them by index. The _delta twins
    /// keep only objects with an alter id above $$ALTER_ID; vouchers are bounded by the period.
    /// Masters drop the period pair, so it is written exactly once, as Period below.
    /// </summary>
    static class Envelope
    {
        /// <summary>
        /// Both dates go into every Report request and into the ledger opening collections.
        /// ChangeDate passes the same placeholders as function parameters instead.
        /// </summary>
        const string Period = "<SVFROMDATE>$$FROMDATE</SVFROMDATE><SVTODATE>$$TODATE</SVTODATE>";
        /// <summary>
        /// Names the company a request applies to. Companies and ActiveCompany are built without
        /// it.
        /// </summary>
        const string Company = "<SVCURRENTCOMPANY>$$COMPANY_NAME</SVCURRENTCOMPANY>";
        /// <summary>
        /// This is set as the filter of a report's top collection. For a nested route it therefore
        /// picks the top objects, and then every line beneath them, changed or not. Example: with
        /// $$ALTER_ID at 120, a voucher with alter id 121 returns all of its ledger lines.
        /// </summary>
        const string Delta = "$AlterID > $$ALTER_ID";

        // Field formulas: amounts with debit negative, logicals as 1/0, dates as yyyy-MM-dd.
        static string Amt(string m) => "$$StringFindAndReplace:(if $$IsDebit:" + m + " then -$$NumValue:" + m + " else $$NumValue:" + m + "):\"(-)\":\"-\"";
        /// <summary>
        /// Inward quantities come out positive and outward ones negative. The number is read from
        /// the quantity's text form, and, as in Amt, any "(-)" in the result text becomes "-".
        /// </summary>
        static string Qty(string m) => "$$StringFindAndReplace:(if $$IsInwards:" + m + " then $$Number:$$String:" + m + ":\"TailUnits\" else -$$Number:$$String:" + m + ":\"TailUnits\"):\"(-)\":\"-\"";
        /// <summary>
        /// An empty value becomes 0 rather than an empty string.
        /// </summary>
        static string Num(string m) => "if $$IsEmpty:" + m + " then 0 else $$Number:" + m;
        /// <summary>
        /// Example: Lg("$IsRevenue") yields if $IsRevenue then 1 else 0.
        /// </summary>
        static string Lg(string m) => "if " + m + " then 1 else 0";
        /// <summary>
        /// An empty date yields an empty string instead of a formatted date.
        /// </summary>
        static string Dt(string m) => "if $$IsEmpty:" + m + " then \"\" else $$PyrlYYYYMMDDFormat:" + m + ":\"-\"";
        /// <summary>
        /// Example: Ref("Group", "$Parent") gives the GUID of the group named by $Parent, or ""
        /// when $Parent is empty. The underscore columns pair a name with such a GUID.
        /// </summary>
        static string Ref(string type, string m) => "if $$IsEmpty:" + m + " then \"\" else $GUID:" + type + ":" + m;

        /// <summary>
        /// Wraps a TDL message in an export envelope. The type is Data or Collection, the id names
        /// the report or collection to run, and vars follow the XML export format among the static
        /// variables.
        /// </summary>
        static string Export(string type, string id, string vars, string tdl) =>
            "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>" + type + "</TYPE><ID>" + id + "</ID></HEADER>"
            + "<BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>" + vars + "</STATICVARIABLES>"
            + "<TDL><TDLMESSAGE>" + tdl + "</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";

        /// <summary>
        /// The formula is named after the id plus "Filter", matching the FILTER element that Report
        /// and Collection write. A null formula writes nothing.
        /// </summary>
        static string Filter(string id, string formula) =>
            formula == null ? "" : "<SYSTEM TYPE=\"Formulae\" NAME=\"" + id + "Filter\">" + formula + "</SYSTEM>";

        /// <summary>A report over route ("Voucher" or "Voucher.AllLedgerEntries..."); f holds XML tag, formula pairs.</summary>
        static string Report(string id, string route, string filter, params string[] f)
        {
            // Each dot adds one level. The first segment is the object type, and the rest are
            // sub-collections walked in turn.
            string[] r = route.Split('.');
            // The form shows only part 1; deeper parts are reached through explode lines.
            var t = new StringBuilder("<REPORT NAME=\"" + id + "\"><FORMS>" + id + "</FORMS></REPORT><FORM NAME=\"" + id + "\"><PARTS>" + id + "P1</PARTS></FORM>");
            // Example: route "Voucher.AllLedgerEntries" gives P1, which repeats L1 over the id's
            // Coll collection, and P2, which repeats L2 over AllLedgerEntries.
            for (int i = 1; i <= r.Length; i++)
                t.Append("<PART NAME=\"" + id + "P" + i + "\"><LINES>" + id + "L" + i + "</LINES><REPEAT>" + id + "L" + i + " : " + (i == 1 ? id + "Coll" : r[i - 1]) + "</REPEAT><SCROLLED>Vertical</SCROLLED></PART>");
            // Every line but the last holds only the blank field and explodes into the next part.
            // Rows of data therefore come from the innermost objects.
            for (int i = 1; i < r.Length; i++)
                t.Append("<LINE NAME=\"" + id + "L" + i + "\"><FIELDS>FldBlank</FIELDS><EXPLODE>" + id + "P" + (i + 1) + "</EXPLODE></LINE>");
            var names = new List<string>();
            var fields = new StringBuilder();
            // f alternates tag and formula, so k steps by two. With an odd length the final entry
            // has no formula and is skipped. Example: FGuidAlter's four entries give F1 for GUID
            // and F2 for ALTERID.
            for (int k = 0; k + 1 < f.Length; k += 2)
            {
                // Field names join the report id and the pair's position, e.g. BVBillF3 for the
                // third pair. The reply shows the XML tag, not this name.
                names.Add(id + "F" + (k / 2 + 1));
                fields.Append("<FIELD NAME=\"" + id + "F" + (k / 2 + 1) + "\"><SET>" + f[k + 1] + "</SET><XMLTAG>" + f[k] + "</XMLTAG></FIELD>");
            }
            // The last line lists the fields in array order, which is the element order of the
            // reply.
            t.Append("<LINE NAME=\"" + id + "L" + r.Length + "\"><FIELDS>" + string.Join(",", names) + "</FIELDS></LINE>").Append(fields);
            // The blank field is defined only when a line uses it, that is, when the route has
            // more than one segment.
            if (r.Length > 1) t.Append("<FIELD NAME=\"FldBlank\"><SET>\"\"</SET></FIELD>");
            // The type is the first segment, and only the second segment is fetched. A
            // single-segment route such as $$COLLTYPE leaves the type itself for the caller to
            // replace.
            t.Append("<COLLECTION NAME=\"" + id + "Coll\"><TYPE>" + r[0] + "</TYPE>" + (r.Length > 1 ? "<FETCH>" + r[1] + "</FETCH>" : "")
                + (filter == null ? "" : "<FILTER>" + id + "Filter</FILTER>") + "</COLLECTION>" + Filter(id, filter));
            // Every report carries both the company and the period variables, whatever its route.
            return Export("Data", id, Company + Period, t.ToString());
        }

        /// <summary>A collection export: "Name" fetches a native method, "_Name : formula" defines one.</summary>
        static string Collection(string id, string type, string vars, string filter, params string[] methods)
        {
            var t = new StringBuilder("<COLLECTION NAME=\"" + id + "\" ISMODIFY=\"No\"><TYPE>" + type + "</TYPE>");
            // A name containing a colon is a defined method (name : formula); anything else is a
            // native method. FCompany's "_Address1 : ..." becomes a METHOD, and "Email" a
            // NATIVEMETHOD.
            foreach (string m in methods)
                t.Append(m.Contains(":") ? "<METHOD>" + m + "</METHOD>" : "<NATIVEMETHOD>" + m + "</NATIVEMETHOD>");
            // The filter is named after the collection id, as in Report.
            t.Append((filter == null ? "" : "<FILTER>" + id + "Filter</FILTER>") + "</COLLECTION>" + Filter(id, filter));
            // Unlike Report, the static variables come from the caller: none, the company alone,
            // or the company with the period.
            return Export("Collection", id, vars, t.ToString());
        }

        // Field lists, in the order the TallyXml methods read them.
        static readonly string[] FGroup = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "PARENT", "$Parent", "_PARENT", Ref("Group", "$Parent"),
            "PRIMARY_GROUP", "$_PrimaryGroup", "IS_REVENUE", Lg("$IsRevenue"), "IS_DEEMEDPOSITIVE", Lg("$IsDeemedPositive"), "IS_RESERVED", Lg("$$IsSysName:$Name"), "SORT_POSITION", "$SortPosition" };
        /// <summary>
        /// The Group, Ledger, VoucherType, Godown, StockGroup, StockItem and CostCentre lists all
        /// start with GUID, ALTERID, NAME, PARENT and _PARENT, so these columns share positions. In
        /// this list OPENING_BALANCE goes through Amt, so a debit opening comes out negative.
        /// </summary>
        static readonly string[] FLedger = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "PARENT", "$Parent", "_PARENT", Ref("Group", "$Parent"),
            "ALIAS", "$OnlyAlias", "IS_REVENUE", Lg("$IsRevenue"), "IS_DEEMEDPOSITIVE", Lg("$IsDeemedPositive"), "OPENING_BALANCE", Amt("$OpeningBalance"),
            "DESCRIPTION", "$Description", "MAILING_NAME", "$MailingName", "MAILING_ADDRESS", "$$FullList:Address:$Address", "MAILING_STATE", "$LedStateName",
            "MAILING_COUNTRY", "$CountryName", "MAILING_PINCODE", "$PinCode", "EMAIL", "$Email", "IT_PAN", "$IncomeTaxNumber", "GSTN", "$PartyGSTIN",
            "GST_REGISTRATION_TYPE", "$GSTRegistrationType", "GST_SUPPLY_TYPE", "$GSTTypeOfSupply", "GST_DUTY_HEAD", "$GSTDutyHead", "TAX_RATE", Num("$RateOfTaxCalculation"),
            "BANK_ACCOUNT_HOLDER", "$BankAccHolderName", "BANK_ACCOUNT_NUMBER", "$BankDetails", "BANK_IFSC", "$IFSCode", "BANK_SWIFT", "$SwiftCode",
            "BANK_NAME", "$BankingConfigBank", "BANK_BRANCH", "$BankBranchName", "MOBILE_NO", "$LedgerMobile" };
        /// <summary>
        /// _PARENT is the GUID of the parent voucher type.
        /// </summary>
        static readonly string[] FVchType = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "PARENT", "$Parent", "_PARENT", Ref("VoucherType", "$Parent"),
            "NUMBERING_METHOD", "$NumberingMethod", "IS_DEEMEDPOSITIVE", Lg("$IsDeemedPositive"), "AFFECTS_STOCK", Lg("$AffectsStock") };
        /// <summary>
        /// Units have no parent. An empty CONVERSION becomes 0 through Num.
        /// </summary>
        static readonly string[] FUnit = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "FORMALNAME", "$OriginalName", "IS_SIMPLE_UNIT", Lg("$IsSimpleUnit"),
            "BASE_UNITS", "$BaseUnits", "ADDITIONAL_UNITS", "$AdditionalUnits", "CONVERSION", Num("$Conversion") };
        /// <summary>
        /// Godown parents are godowns. ADDRESS takes the whole address list.
        /// </summary>
        static readonly string[] FGodown = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "PARENT", "$Parent", "_PARENT", Ref("Godown", "$Parent"),
            "ADDRESS", "$$FullList:Address:$Address" };
        /// <summary>
        /// Only the five shared columns.
        /// </summary>
        static readonly string[] FStockGroup = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "PARENT", "$Parent", "_PARENT", Ref("StockGroup", "$Parent") };
        /// <summary>
        /// UOM is the item's base unit, and _UOM is its GUID. The GST columns read the first
        /// GSTDetails entry, and OPENING_BALANCE is signed by Qty.
        /// </summary>
        static readonly string[] FStockItem = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "PARENT", "$Parent", "_PARENT", Ref("StockGroup", "$Parent"),
            "ALIAS", "$OnlyAlias", "UOM", "$BaseUnits", "_UOM", Ref("Unit", "$BaseUnits"), "OPENING_BALANCE", Qty("$OpeningBalance"), "OPENING_RATE", Num("$OpeningRate"),
            "OPENING_VALUE", "$$NumValue:$OpeningValue", "GST_NATURE_OF_GOODS", "$GSTNatureOfGoods", "GST_HSN_CODE", "$$CollectionField:$HSNCode:1:GSTDetails",
            "GST_TAXABILITY", "$$CollectionField:$Taxability:1:GSTDetails" };
        /// <summary>
        /// Cost categories have no parent; the two allocation flags come back as 1 or 0.
        /// </summary>
        static readonly string[] FCostCategory = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name",
            "ALLOCATE_REVENUE", Lg("$AllocateRevenue"), "ALLOCATE_NON_REVENUE", Lg("$AllocateNonRevenue") };
        /// <summary>
        /// CATEGORY is a name only, with no GUID column.
        /// </summary>
        static readonly string[] FCostCentre = { "GUID", "$GUID", "ALTERID", "$AlterID", "NAME", "$Name", "PARENT", "$Parent", "_PARENT", Ref("CostCentre", "$Parent"),
            "CATEGORY", "$Category" };
        // StockItem.GSTDetails.StateWiseDetails: ... is the item, .. the GST detail.
        static readonly string[] FGstRate = { "ITEM", "$...Name", "_ITEM", "$...GUID", "APPLICABLE_FROM", Dt("$..ApplicableFrom"), "HSN_DESCRIPTION", "$..HSN",
            "HSN_CODE", "$..HSNCode", "RATE", "$$FilterNumTotal:RateDetails:BVIntegratedTax:$GSTRate", "IS_RCM_APPLICABLE", Lg("$..IsReverseChargeApplicable"),
            "NATURE_OF_TRANSACTION", "$..GSTNatureOfTransaction", "NATURE_OF_GOODS", "$..GSTNatureOfGoods", "SUPPLY_TYPE", "$..GSTTypeOfSupply", "TAXABILITY", "$..Taxability" };
        /// <summary>
        /// One row per opening batch of an item. Unlike FStockItem's opening, this balance is not
        /// signed by direction.
        /// </summary>
        static readonly string[] FOpeningBatch = { "ITEM", "$..Name", "_ITEM", "$..GUID", "OPENING_BALANCE", "$$Number:$$String:$OpeningBalance:\"TailUnits\"",
            "OPENING_RATE", Num("$OpeningRate"), "OPENING_VALUE", "$$NumValue:$OpeningValue", "GODOWN", "$GodownName", "_GODOWN", Ref("Godown", "$GodownName"),
            "MANUFACTURED_ON", Dt("$MfdOn") };
        /// <summary>
        /// One row per opening bill of a ledger, with debit amounts negative.
        /// </summary>
        static readonly string[] FOpeningBill = { "LEDGER", "$..Name", "_LEDGER", "$..GUID", "OPENING_BALANCE", Amt("$OpeningBalance"), "BILL_DATE", Dt("$BillDate") };
        /// <summary>
        /// One row per closing value of a ledger, with its date and a signed amount.
        /// </summary>
        static readonly string[] FClosingStock = { "LEDGER", "$..Name", "_LEDGER", "$..GUID", "STOCK_DATE", Dt("$Date"), "STOCK_VALUE", Amt("$Amount") };
        /// <summary>
        /// Header columns of a voucher. The three kind flags are computed from the voucher type
        /// name.
        /// </summary>
        static readonly string[] FVoucher = { "GUID", "$GUID", "ALTERID", "$AlterID", "DATE", Dt("$Date"), "VOUCHER_TYPE", "$VoucherTypeName",
            "_VOUCHER_TYPE", Ref("VoucherType", "$VoucherTypeName"), "VOUCHER_NUMBER", "$VoucherNumber", "REFERENCE_NUMBER", "$Reference", "NARRATION", "$Narration",
            "PARTY_NAME", "$PartyLedgerName", "_PARTY_NAME", Ref("Ledger", "$PartyLedgerName"), "PLACE_OF_SUPPLY", "$PlaceOfSupply", "IS_INVOICE", Lg("$IsInvoice"),
            "IS_ACCOUNTING_VOUCHER", Lg("$$IsAccountingVch:$VoucherTypeName"), "IS_INVENTORY_VOUCHER", Lg("$$IsInventoryVch:$VoucherTypeName"),
            "IS_ORDER_VOUCHER", Lg("$$IsOrderVch:$VoucherTypeName") };
        /// <summary>
        /// One row per ledger entry. GUID is the voucher's, which ties each line to its voucher
        /// row.
        /// </summary>
        static readonly string[] FAccounting = { "GUID", "$..GUID", "LEDGER", "$LedgerName", "_LEDGER", Ref("Ledger", "$LedgerName"), "AMOUNT", Amt("$Amount"),
            "AMOUNT_FOREX", Amt("$$ForexValue:$Amount"), "CURRENCY", "$..CurrencyName" };
        /// <summary>
        /// The godown, tracking and order columns come from the first batch allocation only. The
        /// parentheses pass the whole CollectionField expression as the name to Ref and Dt.
        /// DISCOUNT_AMOUNT goes through Num, so it is not signed.
        /// </summary>
        static readonly string[] FInventory = { "GUID", "$..GUID", "ITEM", "$StockItemName", "_ITEM", Ref("StockItem", "$StockItemName"), "QUANTITY", Qty("$BilledQty"),
            "RATE", Num("$Rate"), "AMOUNT", Amt("$Amount"), "ADDITIONAL_AMOUNT", Amt("$AddlAmount"), "DISCOUNT_AMOUNT", Num("$Discount"),
            "GODOWN", "$$CollectionField:$GodownName:1:BatchAllocations", "_GODOWN", Ref("Godown", "($$CollectionField:$GodownName:1:BatchAllocations)"),
            "TRACKING_NUMBER", "$$CollectionField:$TrackingNumber:1:BatchAllocations", "ORDER_NUMBER", "$$CollectionField:$OrderNo:1:BatchAllocations",
            "ORDER_DUEDATE", Dt("($$CollectionField:$OrderDueDate:1:BatchAllocations)") };
        // Voucher.AllLedgerEntries.CategoryAllocations.CostCentreAllocations: .... is the voucher.
        static readonly string[] FCostCentreLine = { "GUID", "$....GUID", "LEDGER", "$...LedgerName", "_LEDGER", Ref("Ledger", "$...LedgerName"),
            "COSTCENTRE", "$Name", "_COSTCENTRE", Ref("CostCentre", "$Name"), "AMOUNT", Amt("$Amount") };
        /// <summary>
        /// GUID, three levels up, is the voucher's; LEDGER is the ledger entry's.
        /// </summary>
        static readonly string[] FBill = { "GUID", "$...GUID", "LEDGER", "$..LedgerName", "_LEDGER", Ref("Ledger", "$..LedgerName"), "NAME", "$Name",
            "AMOUNT", Amt("$Amount"), "BILLTYPE", "$BillType" };
        /// <summary>
        /// GUID is the voucher's. DESCRIPTION reads the inventory entry's user description list.
        /// </summary>
        static readonly string[] FBatch = { "GUID", "$...GUID", "ITEM", "$..StockItemName", "_ITEM", Ref("StockItem", "$..StockItemName"), "NAME", "$BatchName",
            "QUANTITY", Qty("$BilledQty"), "AMOUNT", Amt("$Amount"), "GODOWN", "$GodownName", "_GODOWN", Ref("Godown", "$GodownName"),
            "DESTINATION_GODOWN", "$DestinationGodownName", "_DESTINATION_GODOWN", Ref("Godown", "$DestinationGodownName"), "TRACKING_NUMBER", "$TrackingNumber",
            "DISCOUNTS", Num("$Discount"), "DESCRIPTION", "$$FullList:..BasicUserDescription:$BasicUserDescription" };
        /// <summary>
        /// Serves both the $$COLLTYPE report and the voucher report.
        /// </summary>
        static readonly string[] FGuidAlter = { "GUID", "$GUID", "ALTERID", "$AlterID" };
        /// <summary>
        /// The order here is the order of methods in the collection. Plain names fetch native
        /// methods.
        /// </summary>
        static readonly string[] FCompany = { "Name", "GUID", "AlterID", "StartingFrom", "BooksFrom", "EndingAt", "LastVoucherDate", "_ThisYearBeg : $$SystemPeriodFrom",
            "CompanyChequeName", "CompanyContactPerson", "CompanyContactNumber", "Email", "Website", "_Address1 : $$CollectionField:$Address:1:Address",
            "_Address2 : $$CollectionField:$Address:2:Address", "_Address3 : $$CollectionField:$Address:3:Address", "StateName", "Pincode", "CountryName",
            "IncomeTaxNumber", "CompanyNumber", "Destination" };

        // Companies and the period.
        public static readonly string Companies = Collection("BVCompanies", "Company", "", null, FCompany);
        /// <summary>
        /// There are no static variables, so the filter compares against whatever Tally holds as
        /// the current company. The two defined methods return its period bounds.
        /// </summary>
        public static readonly string ActiveCompany = Collection("BVActiveCompany", "Company", "", "$Name = ##SVCurrentCompany",
            "Name", "_ThisYearBeg : $$SystemPeriodFrom", "_ThisYearEnd : $$SystemPeriodTo");
        /// <summary>
        /// One row per tax unit of the named company, with its registration number and state.
        /// </summary>
        public static readonly string GstDetails = Collection("BVGstRegistration", "TaxUnit", Company, null, "Name", "GSTRegNumber", "StateName");
        /// <summary>Evaluates a function that sets the period (SVFromDate, SVToDate) of the company.</summary>
        public static readonly string ChangeDate =
            "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Function</TYPE><ID>$$BVSetPeriod</ID></HEADER>"
            + "<BODY><DESC><STATICVARIABLES>" + Company + "</STATICVARIABLES>"
            + "<FUNCPARAMLIST><PARAM TYPE=\"Date\">$$FROMDATE</PARAM><PARAM TYPE=\"Date\">$$TODATE</PARAM></FUNCPARAMLIST>"
            + "<TDL><TDLMESSAGE><FUNCTION NAME=\"BVSetPeriod\"><PARAMETER>pFrom : Date</PARAMETER><PARAMETER>pTo : Date</PARAMETER><RETURNS>Logical</RETURNS>"
            + "<ACTION>01 : SET : SVFromDate : ##pFrom</ACTION><ACTION>02 : SET : SVToDate : ##pTo</ACTION><ACTION>03 : RETURN : Yes</ACTION>"
            + "</FUNCTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";

        // Every object of a type ($$COLLTYPE) or every voucher of the period: guid and alter id, to find deletions.
        public static readonly string onlyGuidAlterid = Report("BVGuidAlterId", "$$COLLTYPE", null, FGuidAlter);
        /// <summary>
        /// Same columns as onlyGuidAlterid, but the type is fixed to Voucher rather than left as a
        /// placeholder.
        /// </summary>
        public static readonly string onlyGuidAlteridTrn = Report("BVVchGuidAlterId", "Voucher", null, FGuidAlter);

        // Masters.
        public static readonly string mst_group = Report("BVGroup", "Group", null, FGroup);
        /// <summary>
        /// Each delta twin reuses the full report's id and fields and adds only the Delta filter,
        /// so both replies have the same shape.
        /// </summary>
        public static readonly string mst_group_delta = Report("BVGroup", "Group", Delta, FGroup);
        public static readonly string mst_ledger = Report("BVLedger", "Ledger", null, FLedger);
        public static readonly string mst_ledger_delta = Report("BVLedger", "Ledger", Delta, FLedger);
        public static readonly string mst_vouchertype = Report("BVVoucherType", "VoucherType", null, FVchType);
        public static readonly string mst_vouchertype_delta = Report("BVVoucherType", "VoucherType", Delta, FVchType);
        public static readonly string mst_uom = Report("BVUnit", "Unit", null, FUnit);
        public static readonly string mst_uom_delta = Report("BVUnit", "Unit", Delta, FUnit);
        public static readonly string mst_godown = Report("BVGodown", "Godown", null, FGodown);
        public static readonly string mst_godown_delta = Report("BVGodown", "Godown", Delta, FGodown);
        public static readonly string mst_stock_group = Report("BVStockGroup", "StockGroup", null, FStockGroup);
        public static readonly string mst_stock_group_delta = Report("BVStockGroup", "StockGroup", Delta, FStockGroup);
        public static readonly string mst_stock_item = Report("BVStockItem", "StockItem", null, FStockItem);
        public static readonly string mst_stock_item_delta = Report("BVStockItem", "StockItem", Delta, FStockItem);
        public static readonly string mst_cost_category = Report("BVCostCategory", "CostCategory", null, FCostCategory);
        public static readonly string mst_cost_category_delta = Report("BVCostCategory", "CostCategory", Delta, FCostCategory);
        public static readonly string mst_cost_centre = Report("BVCostCentre", "CostCentre", null, FCostCentre);
        public static readonly string mst_cost_centre_delta = Report("BVCostCentre", "CostCentre", Delta, FCostCentre);
        /// <summary>
        /// Built by GstRate. Replace hits the single &lt;/TDLMESSAGE&gt; that Export writes, which
        /// places the BVIntegratedTax formula inside the message. The RATE column's FilterNumTotal
        /// uses that formula to total only the integrated tax rates.
        /// </summary>
        public static readonly string mst_gst_effective_rate = GstRate(null);
        public static readonly string mst_gst_effective_rate_delta = GstRate(Delta);
        /// <summary>
        /// With $..Name and $..GUID, each batch row names its stock item.
        /// </summary>
        public static readonly string mst_opening_batch_allocation = Report("BVOpeningBatch", "StockItem.BatchAllocations", null, FOpeningBatch);
        public static readonly string mst_opening_batch_allocation_delta = Report("BVOpeningBatch", "StockItem.BatchAllocations", Delta, FOpeningBatch);
        /// <summary>
        /// With $..Name and $..GUID, each bill row names its ledger.
        /// </summary>
        public static readonly string mst_opening_bill_allocation = Report("BVOpeningBill", "Ledger.BillAllocations", null, FOpeningBill);
        public static readonly string mst_opening_bill_allocation_delta = Report("BVOpeningBill", "Ledger.BillAllocations", Delta, FOpeningBill);

        // The rate of a GST detail is its integrated tax rate.
        static string GstRate(string filter) =>
            Report("BVGstRate", "StockItem.GSTDetails.StateWiseDetails", filter, FGstRate).Replace("</TDLMESSAGE>",
                "<SYSTEM TYPE=\"Formulae\" NAME=\"BVIntegratedTax\">$GSTRateDutyHead = \"Integrated Tax\"</SYSTEM></TDLMESSAGE>");

        // Balances of the period: ledger openings (read by element name) and closing stock values.
        public static readonly string trn_ledger_opbal = Collection("BVLedgerOpening", "Ledger", Company + Period, null, "Name", "GUID", "AlterID", "OpeningBalance");
        /// <summary>
        /// Both forms share one collection id and the period; the delta form filters ledgers by
        /// alter id.
        /// </summary>
        public static readonly string trn_ledger_opbal_delta = Collection("BVLedgerOpening", "Ledger", Company + Period, Delta, "Name", "GUID", "AlterID", "OpeningBalance");
        /// <summary>
        /// A ledger with several closing values yields several rows.
        /// </summary>
        public static readonly string trn_closingstock_ledger = Report("BVClosingStock", "Ledger.LedgerClosingValues", null, FClosingStock);
        public static readonly string trn_closingstock_ledger_delta = Report("BVClosingStock", "Ledger.LedgerClosingValues", Delta, FClosingStock);

        // Vouchers of the period and their lines.
        public static readonly string trn_voucher_auto = Report("BVAutoVoucherNumber", "Voucher", "$NumberingMethod:VoucherType:$VoucherTypeName = \"Automatic\"",
            "GUID", "$GUID", "VOUCHER_NUMBER", "$VoucherNumber");
        /// <summary>
        /// Header rows only. The line reports below repeat the voucher GUID in their first column.
        /// </summary>
        public static readonly string trn_voucher = Report("BVVoucher", "Voucher", null, FVoucher);
        public static readonly string trn_voucher_delta = Report("BVVoucher", "Voucher", Delta, FVoucher);
        /// <summary>
        /// Line reports walk from Voucher, so their delta filter tests the voucher's alter id.
        /// </summary>
        public static readonly string trn_accounting = Report("BVAccounting", "Voucher.AllLedgerEntries", null, FAccounting);
        public static readonly string trn_accounting_delta = Report("BVAccounting", "Voucher.AllLedgerEntries", Delta, FAccounting);
        /// <summary>
        /// One row per inventory entry of a voucher.
        /// </summary>
        public static readonly string trn_inventory = Report("BVInventory", "Voucher.AllInventoryEntries", null, FInventory);
        public static readonly string trn_inventory_delta = Report("BVInventory", "Voucher.AllInventoryEntries", Delta, FInventory);
        /// <summary>
        /// Four levels deep, so FCostCentreLine reaches the voucher with four dots and the ledger
        /// entry with three.
        /// </summary>
        public static readonly string trn_cost_centre = Report("BVCostCentreLine", "Voucher.AllLedgerEntries.CategoryAllocations.CostCentreAllocations", null, FCostCentreLine);
        public static readonly string trn_cost_centre_delta = Report("BVCostCentreLine", "Voucher.AllLedgerEntries.CategoryAllocations.CostCentreAllocations", Delta, FCostCentreLine);
        /// <summary>
        /// One row per bill allocation of a ledger entry.
        /// </summary>
        public static readonly string trn_bill = Report("BVBill", "Voucher.AllLedgerEntries.BillAllocations", null, FBill);
        public static readonly string trn_bill_delta = Report("BVBill", "Voucher.AllLedgerEntries.BillAllocations", Delta, FBill);
        /// <summary>
        /// One row per batch allocation of an inventory entry.
        /// </summary>
        public static readonly string trn_batch = Report("BVBatch", "Voucher.AllInventoryEntries.BatchAllocations", null, FBatch);
        public static readonly string trn_batch_delta = Report("BVBatch", "Voucher.AllInventoryEntries.BatchAllocations", Delta, FBatch);

        // Imports. Each ends inside the element its caller closes: the voucher ones inside
        // VOUCHER (the caller adds inventory and tax lines), the party one after LEDGER.
        const string ImportHead = "<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>$$REPORT_NAME</REPORTNAME>";
        /// <summary>
        /// Opens the request down to TALLYMESSAGE and names the company through SVCURRENTCOMPANY.
        /// </summary>
        const string VoucherHead = ImportHead + "<STATICVARIABLES>" + Company + "</STATICVARIABLES></REQUESTDESC><REQUESTDATA><TALLYMESSAGE xmlns:UDF=\"TallyUDF\">";
        /// <summary>
        /// The party entry's amount is the negated $$FINAL_AMT. The entry is left open so that the
        /// invoice and quotation forms can finish it differently. $$STATE fills both the state name
        /// and the place of supply.
        /// </summary>
        const string InvoiceParty = "<VOUCHER VCHTYPE=\"$$VOUCHER_TYPE\" ACTION=\"Create\" OBJVIEW=\"Invoice Voucher View\">"
            + "<ADDRESS.LIST TYPE=\"String\"><ADDRESS>$$ADDRESS</ADDRESS></ADDRESS.LIST><DATE>$$INVOICE_DATE</DATE><REFERENCEDATE>$$INVOICE_DATE</REFERENCEDATE>"
            + "<STATENAME>$$STATE</STATENAME><COUNTRYOFRESIDENCE>$$COUNTRY</COUNTRYOFRESIDENCE><PARTYGSTIN>$$GSTIN</PARTYGSTIN><PLACEOFSUPPLY>$$STATE</PLACEOFSUPPLY>"
            + "<PARTYNAME>$$LEDGER_NAME</PARTYNAME><VOUCHERTYPENAME>$$VOUCHER_TYPE</VOUCHERTYPENAME><VOUCHERNUMBER>$$VOUCHER_NUMBER</VOUCHERNUMBER>"
            + "<REFERENCE>$$REFERENCE</REFERENCE><PARTYLEDGERNAME>$$LEDGER_NAME</PARTYLEDGERNAME><BASICBASEPARTYNAME>$$LEDGER_NAME</BASICBASEPARTYNAME>"
            + "<PERSISTEDVIEW>Invoice Voucher View</PERSISTEDVIEW><NARRATION>$$NARRATION</NARRATION><ISINVOICE>Yes</ISINVOICE><ISOPTIONAL>$$ISOPTIONAL</ISOPTIONAL>"
            + "<LEDGERENTRIES.LIST><LEDGERNAME>$$LEDGER_NAME</LEDGERNAME><ISDEEMEDPOSITIVE>$$ISDEEMED</ISDEEMEDPOSITIVE><ISPARTYLEDGER>Yes</ISPARTYLEDGER>"
            + "<AMOUNT>-$$FINAL_AMT</AMOUNT>";
        /// <summary>
        /// Adds a New Ref bill, named after the voucher number and carrying the same negated
        /// amount, then closes the party entry.
        /// </summary>
        public static readonly string InsertInvoice = VoucherHead + InvoiceParty
            + "<BILLALLOCATIONS.LIST><NAME>$$VOUCHER_NUMBER</NAME><BILLTYPE>New Ref</BILLTYPE><AMOUNT>-$$FINAL_AMT</AMOUNT></BILLALLOCATIONS.LIST></LEDGERENTRIES.LIST>";
        /// <summary>
        /// Same party header, closed with no bill allocation.
        /// </summary>
        public static readonly string InsertQuotation = VoucherHead + InvoiceParty + "</LEDGERENTRIES.LIST>";
        /// <summary>
        /// Two ledger entries: the party with $$AMOUNT and $$POSITIVE_A, then the ledger named by
        /// $$PAYMENT_MODE with $$PAYMODE_AMT and $$POSITIVE_B.
        /// </summary>
        public static readonly string InsertVoucher = VoucherHead + "<VOUCHER VCHTYPE=\"$$VOUCHER_TYPE\" ACTION=\"Create\" OBJVIEW=\"Accounting Voucher View\">"
            + "<DATE>$$VOUCHER_DATE</DATE><VOUCHERTYPENAME>$$VOUCHER_TYPE</VOUCHERTYPENAME><VOUCHERNUMBER>$$VOUCHER_NUMBER</VOUCHERNUMBER><REFERENCE>$$REFERENCE</REFERENCE>"
            + "<PARTYLEDGERNAME>$$LEDGER_NAME</PARTYLEDGERNAME><PERSISTEDVIEW>Accounting Voucher View</PERSISTEDVIEW><NARRATION>$$NARRATION</NARRATION>"
            + "<ISOPTIONAL>$$ISOPTIONAL</ISOPTIONAL>"
            + "<LEDGERENTRIES.LIST><LEDGERNAME>$$LEDGER_NAME</LEDGERNAME><ISDEEMEDPOSITIVE>$$POSITIVE_A</ISDEEMEDPOSITIVE><ISPARTYLEDGER>Yes</ISPARTYLEDGER><AMOUNT>$$AMOUNT</AMOUNT></LEDGERENTRIES.LIST>"
            + "<LEDGERENTRIES.LIST><LEDGERNAME>$$PAYMENT_MODE</LEDGERNAME><ISDEEMEDPOSITIVE>$$POSITIVE_B</ISDEEMEDPOSITIVE><AMOUNT>$$PAYMODE_AMT</AMOUNT></LEDGERENTRIES.LIST>";
        // The party goes into the company open in Tally: the caller names none.
        public static readonly string InsertParty = ImportHead + "</REQUESTDESC><REQUESTDATA><TALLYMESSAGE xmlns:UDF=\"TallyUDF\">"
            + "<LEDGER NAME=\"$$LEDGER_NAME\"><NAME.LIST TYPE=\"String\"><NAME>$$LEDGER_NAME</NAME></NAME.LIST><PARENT>Sundry Debtors</PARENT><ISBILLWISEON>Yes</ISBILLWISEON>"
            + "<MAILINGNAME.LIST TYPE=\"String\"><MAILINGNAME>$$LEDGER_NAME</MAILINGNAME></MAILINGNAME.LIST>"
            + "<ADDRESS.LIST TYPE=\"String\"><ADDRESS>$$ADDRESS1</ADDRESS><ADDRESS>$$ADDRESS2</ADDRESS><ADDRESS>$$ADDRESS3</ADDRESS></ADDRESS.LIST>"
            + "<EMAIL>$$LEDGER_EMAIL</EMAIL><LEDGERMOBILE>$$LEDGER_MOBILE</LEDGERMOBILE><LEDSTATENAME>$$LEDGER_STATE</LEDSTATENAME><PINCODE>$$LEDGER_PINCODE</PINCODE>"
            + "<COUNTRYNAME>$$LEDGER_COUNTRY</COUNTRYNAME><PARTYGSTIN>$$LEDGER_GSTIN</PARTYGSTIN></LEDGER>";
    }
}
