# A stand-in for the Tally host program (TallyPrime's XML-over-HTTP server), which these machines lack.
"""Answers the requests of src/TallyWs/Envelope.cs from tally_data.json (two companies open, each
with its masters and vouchers; the first is Tally's current company): exports from the request's
TDL (collection, route, fields), company, period and alter id filter; imports check names and add
records with new ids to the company they name, as Tally does.

  python3 stubs/tally_stub.py [--port 9000] [--state DIR]     serve on 127.0.0.1
  python3 stubs/tally_stub.py vouchers --state DIR [--company NAME]             list the vouchers (guid, date, type, no)
  python3 stubs/tally_stub.py delete-voucher --state DIR [--company NAME] GUID  remove a voucher, as if deleted in Tally
(--company: the current company when not given.)

The working copy is DIR/tally_data.json (copied from the shipped file on first use; the shipped
file is never written). It is read on every request, so edits to it apply at once. Like Tally,
an export that names a period moves the company's current period; the ChangeDate function sets it.
"""
import argparse, json, os, re, shutil, sys, threading
import xml.etree.ElementTree as ET
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SHIPPED = os.path.join(os.path.dirname(os.path.abspath(__file__)), "tally_data.json")
LOCK = threading.Lock()
UNKNOWN = "<RESPONSE>Unknown Request, cannot be processed</RESPONSE>"
ACCOUNTING = {"Contra", "Payment", "Receipt", "Journal", "Sales", "Purchase", "Credit Note", "Debit Note"}
ORDERS = {"Sales Order", "Purchase Order"}
DATES = {"STARTINGFROM", "BOOKSFROM", "ENDINGAT", "LASTVOUCHERDATE", "_THISYEARBEG", "_THISYEAREND"}


def state_path(d):
    return os.path.join(d, "tally_data.json")


def load(d):
    if not os.path.exists(state_path(d)):
        os.makedirs(d, exist_ok=True)
        shutil.copyfile(SHIPPED, state_path(d))
    with open(state_path(d), encoding="utf-8") as f:
        return json.load(f)


def save(d, data):
    """Writes the working copy as the shipped file is laid out: a company a block, one record a line."""
    js = lambda v: json.dumps(v, ensure_ascii=False)
    rows = lambda b: ",\n".join('  "%s": %s' % (k, "[\n   %s\n  ]" % ",\n   ".join(map(js, v)) if isinstance(v, list) and v else js(v)) for k, v in b.items())
    with open(state_path(d) + ".tmp", "w", encoding="utf-8") as f:
        f.write("[\n%s\n]\n" % ",\n".join(" {\n%s\n }" % rows(b) for b in data))
    os.replace(state_path(d) + ".tmp", state_path(d))


def esc(s, attr=False):
    s = str(s).replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;")
    return s.replace('"', "&quot;") if attr else s


def amt(x):
    return "%.2f" % (float(x) + 0.0) if round(float(x), 2) else "0.00"


def qn(x):
    return ("%.4f" % float(x)).rstrip("0").rstrip(".") or "0"


def ymd(d):
    return "%s-%s-%s" % (d[:4], d[4:6], d[6:]) if d else ""


def parse_date(s):
    """Tally reads 20240415, 2024-04-15, 15-04-2024 and 15-Apr-2024; gives yyyyMMdd or None."""
    for f in ("%Y%m%d", "%Y-%m-%d", "%d-%m-%Y", "%d-%b-%Y", "%d-%b-%y", "%d/%m/%Y"):
        try:
            return datetime.strptime((s or "").strip(), f).strftime("%Y%m%d")
        except ValueError:
            pass
    return None


def number(s):
    """Leading number of a Tally value ("10 Nos", "120.00/Nos", "--500" = 500)."""
    s = (s or "").strip().replace(",", "")
    neg = (len(s) - len(s.lstrip("-"))) % 2
    m = re.match(r"\d*\.?\d+", s.lstrip("-"))
    v = float(m.group()) if m else 0.0
    return -v if neg else v


def yes(s):
    return (s or "").strip().lower() in ("yes", "true", "1")


class Books:
    """One company's data and lookups over it; all holds every company open."""

    def __init__(self, data, name=None):
        """The company named, else the current one; d is None when no company has the name."""
        self.all, self.changed = data, False
        self.d = next((b for b in data if b["company"]["name"].lower() == name.strip().lower()), None) if name else data[0]
        self.c = self.d and self.d["company"]

    def rec(self, kind, name):
        for r in self.d[kind]:
            n = r[2] if isinstance(r, list) else r["name"]
            if n.lower() == (name or "").strip().lower():
                return r
        return None

    def guid(self, i):
        return "%s-%08x" % (self.c["guid"], i)

    def ref(self, kind, name):
        r = self.rec(kind, name) if name else None
        return self.guid(r[0] if isinstance(r, list) else r["id"]) if r else ""

    def root(self, kind, name, parent=3):
        r = self.rec(kind, name)
        while r and r[parent]:
            r = self.rec(kind, r[parent])
        return r

    def counts(self, v):  # vouchers that change balances
        return not v.get("opt") and self.root("vouchertypes", v["type"])[2] not in ORDERS

    def ledger_balance(self, name, frm):
        r = self.rec("ledgers", name)
        return r.get("ob", 0) + sum(e["a"] for v in self.d["vouchers"] if frm and v["date"] < frm and self.counts(v)
                                    for e in v["led"] if e["l"] == r["name"])

    def stock_at(self, item, frm):
        return item["qty"] + sum(i["q"] for v in self.d["vouchers"] if frm and v["date"] < frm and self.counts(v)
                                 and self.rec("vouchertypes", v["type"])[6] for i in v.get("itm", []) if i["i"] == item["name"])

    def next_id(self):
        self.d["last_id"] += 1
        self.d["last_alter"] += 1
        return self.d["last_id"], self.d["last_alter"]

    # ---- objects of a collection, as dicts of XML tag -> value, sub-collections by name ----
    def objects(self, typ, frm, to):
        d, g, ref = self.d, self.guid, self.ref
        base = lambda r: {"GUID": g(r[0]), "ALTERID": r[1], "alt": r[1], "NAME": r[2]}
        if typ == "Company":
            return [dict(zip(("NAME GUID ALTERID STARTINGFROM BOOKSFROM ENDINGAT LASTVOUCHERDATE _THISYEARBEG _THISYEAREND COMPANYCHEQUENAME "
                              "COMPANYCONTACTPERSON COMPANYCONTACTNUMBER EMAIL WEBSITE _ADDRESS1 _ADDRESS2 _ADDRESS3 STATENAME PINCODE "
                              "COUNTRYNAME INCOMETAXNUMBER COMPANYNUMBER DESTINATION").split(),
                             [c["name"], c["guid"], 1, c["books_from"], c["books_from"], c["ending_at"], max([v["date"] for v in b["vouchers"]] or [""]),
                              *c["period"], c["cheque_name"], c["contact"], c["phone"], c["email"], c["website"], *c["address"], c["state"],
                              c["pincode"], c["country"], c["pan"], c["number"], c["destination"]])) for b in self.all for c in [b["company"]]]
        if typ == "TaxUnit":
            return [{"NAME": self.c["gst_registration"], "GSTREGNUMBER": self.c["gstin"], "STATENAME": self.c["state"]}]
        if typ == "Group":
            out = []
            for r in d["groups"]:
                top = self.root("groups", r[2])
                out.append(dict(base(r), PARENT=r[3], _PARENT=ref("groups", r[3]), PRIMARY_GROUP=top[2], IS_REVENUE=int(top[4] in "IE"),
                                IS_DEEMEDPOSITIVE=int(top[4] in "AE"), IS_RESERVED=1, SORT_POSITION=r[5]))
            return out
        if typ == "Ledger":
            out = []
            for r in d["ledgers"]:
                top, m, b = self.root("groups", r["parent"]), r.get("mailing", [""] * 5), r.get("bank", [""] * 6)
                ob = amt(self.ledger_balance(r["name"], frm))
                o = {"GUID": g(r["id"]), "ALTERID": r["alt"], "alt": r["alt"], "NAME": r["name"], "PARENT": r["parent"],
                     "_PARENT": ref("groups", r["parent"]), "IS_REVENUE": int(top[4] in "IE"), "IS_DEEMEDPOSITIVE": int(top[4] in "AE"),
                     "OPENING_BALANCE": ob, "OPENINGBALANCE": ob, "TAX_RATE": qn(r.get("rate", 0)),
                     "BillAllocations": [{"LEDGER": r["name"], "_LEDGER": g(r["id"]), "OPENING_BALANCE": amt(x[2]), "BILL_DATE": ymd(x[1])}
                                         for x in r.get("bills", [])],
                     "LedgerClosingValues": [{"LEDGER": r["name"], "_LEDGER": g(r["id"]), "STOCK_DATE": ymd(x[0]), "STOCK_VALUE": amt(x[1])}
                                             for x in r.get("closing", []) if not frm or frm <= x[0] <= to]}
                o.update(zip("MAILING_NAME MAILING_ADDRESS MAILING_STATE MAILING_COUNTRY MAILING_PINCODE".split(), m))
                o.update(zip("BANK_ACCOUNT_HOLDER BANK_ACCOUNT_NUMBER BANK_IFSC BANK_SWIFT BANK_NAME BANK_BRANCH".split(), b))
                o.update((t, r.get(k, "")) for t, k in zip("ALIAS DESCRIPTION EMAIL IT_PAN GSTN GST_REGISTRATION_TYPE GST_SUPPLY_TYPE GST_DUTY_HEAD "
                                                           "MOBILE_NO".split(), "alias desc email pan gstin reg supply duty mobile".split()))
                out.append(o)
            return out
        if typ == "VoucherType":
            return [dict(base(r), PARENT=r[3], _PARENT=ref("vouchertypes", r[3]), NUMBERING_METHOD=r[4], IS_DEEMEDPOSITIVE=r[5],
                         AFFECTS_STOCK=r[6]) for r in d["vouchertypes"]]
        if typ == "Unit":
            return [dict(base(r), FORMALNAME=r[3], IS_SIMPLE_UNIT=int(not r[4]), BASE_UNITS=r[4], ADDITIONAL_UNITS=r[5],
                         CONVERSION=qn(r[6])) for r in d["units"]]
        if typ == "Godown":
            return [dict(base(r), PARENT=r[3], _PARENT=ref("godowns", r[3]), ADDRESS=r[4]) for r in d["godowns"]]
        if typ == "StockGroup":
            return [dict(base(r), PARENT=r[3], _PARENT=ref("stockgroups", r[3])) for r in d["stockgroups"]]
        if typ == "StockItem":
            out = []
            for r in d["stockitems"]:
                q, it = self.stock_at(r, frm), {"ITEM": r["name"], "_ITEM": g(r["id"])}
                gst = dict(it, APPLICABLE_FROM=ymd(self.c["books_from"]), HSN_DESCRIPTION=r["hsn_desc"], HSN_CODE=r["hsn"],
                           RATE=qn(r["gst"]), IS_RCM_APPLICABLE=0, NATURE_OF_TRANSACTION="", NATURE_OF_GOODS="",
                           SUPPLY_TYPE="Goods", TAXABILITY="Taxable")
                out.append({"GUID": g(r["id"]), "ALTERID": r["alt"], "alt": r["alt"], "NAME": r["name"], "PARENT": r["parent"],
                            "_PARENT": ref("stockgroups", r["parent"]), "ALIAS": r["alias"], "UOM": r["uom"], "_UOM": ref("units", r["uom"]),
                            "OPENING_BALANCE": qn(q), "OPENING_RATE": qn(r["rate"]), "OPENING_VALUE": amt(q * r["rate"]),
                            "GST_NATURE_OF_GOODS": "", "GST_HSN_CODE": r["hsn"], "GST_TAXABILITY": "Taxable",
                            "GSTDetails": [{"StateWiseDetails": [gst]}],
                            "BatchAllocations": [dict(it, OPENING_BALANCE=qn(b[2]), OPENING_RATE=qn(b[3]), OPENING_VALUE=amt(b[2] * b[3]),
                                                      GODOWN=b[1], _GODOWN=ref("godowns", b[1]), MANUFACTURED_ON=ymd(b[4]))
                                                 for b in r["batches"]]})
            return out
        if typ == "CostCategory":
            return [dict(base(r), ALLOCATE_REVENUE=r[3], ALLOCATE_NON_REVENUE=r[4]) for r in d["costcategories"]]
        if typ == "CostCentre":
            return [dict(base(r), PARENT=r[3], _PARENT=ref("costcentres", r[3]), CATEGORY=r[4]) for r in d["costcentres"]]
        if typ == "Voucher":
            return [self.voucher(v) for v in d["vouchers"] if frm <= v["date"] <= to]
        return None

    def voucher(self, v):
        g, ref, vg = self.guid, self.ref, self.guid(v["id"])
        vt, root = self.rec("vouchertypes", v["type"]), self.root("vouchertypes", v["type"])[2]
        led = []
        for e in v["led"]:
            le = {"GUID": vg, "LEDGER": e["l"], "_LEDGER": ref("ledgers", e["l"])}
            led.append(dict(le, AMOUNT=amt(e["a"]), AMOUNT_FOREX=amt(e["a"]), CURRENCY="\u20b9",
                            BillAllocations=[dict(le, NAME=b[0], BILLTYPE=b[1], AMOUNT=amt(b[2])) for b in e.get("b", [])],
                            CategoryAllocations=[{"CostCentreAllocations": [dict(le, COSTCENTRE=c[0], _COSTCENTRE=ref("costcentres", c[0]),
                                                                                 AMOUNT=amt(c[1])) for c in cat[1]]}
                                                 for cat in e.get("cc", [])]))
        inv = []
        for i in v.get("itm", []):
            it, o, first = {"GUID": vg, "ITEM": i["i"], "_ITEM": ref("stockitems", i["i"])}, i.get("o", ["", ""]), (i["bt"] or [["", ""]])[0]
            inv.append(dict(it, QUANTITY=qn(i["q"]), RATE=qn(i["r"]), AMOUNT=amt(i["a"]), ADDITIONAL_AMOUNT="0.00", DISCOUNT_AMOUNT="0",
                            GODOWN=first[1], _GODOWN=ref("godowns", first[1]), TRACKING_NUMBER="", ORDER_NUMBER=o[0], ORDER_DUEDATE=ymd(o[1]),
                            BatchAllocations=[dict(it, NAME=b[0], QUANTITY=qn(b[3]), AMOUNT=amt(b[4]), GODOWN=b[1], _GODOWN=ref("godowns", b[1]),
                                                   DESTINATION_GODOWN=b[2], _DESTINATION_GODOWN=ref("godowns", b[2]), TRACKING_NUMBER="",
                                                   DISCOUNTS="0", DESCRIPTION=i.get("d", "")) for b in i["bt"]]))
        return {"GUID": vg, "ALTERID": v["alt"], "alt": v["alt"], "auto": vt[4] == "Automatic", "DATE": ymd(v["date"]),
                "VOUCHER_TYPE": v["type"], "_VOUCHER_TYPE": ref("vouchertypes", v["type"]), "VOUCHER_NUMBER": v["no"],
                "REFERENCE_NUMBER": v.get("ref", ""), "NARRATION": v.get("narr", ""), "PARTY_NAME": v.get("party", ""),
                "_PARTY_NAME": ref("ledgers", v.get("party")), "PLACE_OF_SUPPLY": v.get("pos", ""), "IS_INVOICE": v.get("inv", 0), "IS_ACCOUNTING_VOUCHER": int(root in ACCOUNTING),
                "IS_INVENTORY_VOUCHER": int(root not in ACCOUNTING and root not in ORDERS), "IS_ORDER_VOUCHER": int(root in ORDERS),
                "AllLedgerEntries": led, "AllInventoryEntries": inv}


def keep(formula, bk):
    """The collection filters the stand-in understands (the ones Envelope.cs writes)."""
    m = re.search(r"\$AlterID\s*>\s*(-?\d+)", formula, re.I)
    if m:
        return lambda o: o.get("alt", 0) > int(m.group(1))
    if "Automatic" in formula:
        return lambda o: o.get("auto")
    if "##SVCurrentCompany" in formula:
        return lambda o: o.get("NAME") == bk.c["name"]
    return lambda o: True


def envelope(status, data, desc=()):
    return "\r\n".join(["<ENVELOPE>", " <HEADER>", "  <VERSION>1</VERSION>", "  <STATUS>%d</STATUS>" % status, " </HEADER>", " <BODY>"]
                       + list(desc) + ["  <DATA>"] + data + ["  </DATA>", " </BODY>", "</ENVELOPE>"])


def error_envelope(msg):
    return envelope(0, ["   <LINEERROR>%s</LINEERROR>" % esc(msg)])


def export(bk, req, statics):
    kind, rid = req.findtext("HEADER/TYPE", "").strip().lower(), req.findtext("HEADER/ID", "").strip()
    tdl = req.find("BODY/DESC/TDL/TDLMESSAGE")
    frm, to = parse_date(statics.get("SVFROMDATE")), parse_date(statics.get("SVTODATE"))
    if frm and to and [frm, to] != bk.c["period"]:
        bk.c["period"], bk.changed = [frm, to], True  # Tally moves the current period to the one asked for
    if kind == "function":
        params = [p.text for p in req.findall("BODY/DESC/FUNCPARAMLIST/PARAM")]
        fn = tdl.find("FUNCTION[@NAME='%s']" % rid.lstrip("$")) if tdl is not None else None
        if fn is None:
            return error_envelope("Function '%s' does not exist" % rid)
        names = [p.text.split(":")[0].strip().lower() for p in fn.findall("PARAMETER")]
        period = list(bk.c["period"])
        for a in fn.findall("ACTION"):
            m = re.match(r"\s*\w+\s*:\s*set\s*:\s*(svfromdate|svtodate)\s*:\s*##(\w+)", a.text or "", re.I)
            if m and m.group(2).lower() in names and names.index(m.group(2).lower()) < len(params):
                val = parse_date(params[names.index(m.group(2).lower())])
                if not val:
                    return error_envelope("Invalid date: %s" % params[names.index(m.group(2).lower())])
                period[m.group(1).lower() == "svtodate"] = val
        bk.c["period"], bk.changed = period, True
        return envelope(1, ['   <RESULT TYPE="Logical">Yes</RESULT>'], ["  <DESC>", "  </DESC>"])
    if tdl is None:
        return UNKNOWN
    named = lambda tag: {e.get("NAME"): e for e in tdl.findall(tag)}
    colls, systems = named("COLLECTION"), named("SYSTEM")
    frm, to = frm or bk.c["period"][0], to or bk.c["period"][1]
    dated = bool(statics.get("SVFROMDATE"))
    if kind == "collection":
        coll = colls.get(rid)
        if coll is None:
            return UNKNOWN
        tags = [m.text.split(":")[0].strip().upper() for m in coll if m.tag in ("NATIVEMETHOD", "METHOD")]
    else:
        try:
            parts, lines, fields = named("PART"), named("LINE"), named("FIELD")
            part, route = parts[named("FORM")[named("REPORT")[rid].findtext("FORMS").strip()].findtext("PARTS").strip()], []
            while True:
                line, over = [s.strip() for s in part.findtext("REPEAT").split(":", 1)]
                route.append(over)
                if lines[line].findtext("EXPLODE"):
                    part = parts[lines[line].findtext("EXPLODE").strip()]
                    continue
                tags = [(fields[f.strip()].findtext("XMLTAG") or f).strip().upper() for f in lines[line].findtext("FIELDS").split(",")]
                break
            coll = colls[route[0]]
        except (KeyError, AttributeError):
            return UNKNOWN
    typ = coll.findtext("TYPE", "").strip()
    objs = bk.objects(typ, frm if dated or typ == "Voucher" else None, to)
    if objs is None:
        return error_envelope("Unknown collection type '%s'" % typ)
    for f in (coll.findtext("FILTER") or "").split(","):
        if f.strip() in systems:
            objs = list(filter(keep(systems[f.strip()].text or "", bk), objs))
    if kind == "collection":
        # The name is the object's attribute; each method an element with its type; DESC holds CMPINFO.
        out = ["   <COLLECTION>"]
        for o in objs:
            out.append('    <%s NAME="%s" RESERVEDNAME="">' % (typ.upper(), esc(o.get("NAME", ""), True)))
            for t in tags:
                ty = "Date" if t in DATES else "Number" if t == "ALTERID" else "Amount" if t == "OPENINGBALANCE" else "String"
                if t != "NAME":
                    out.append('     <%s TYPE="%s">%s</%s>' % (t, ty, esc(" %s" % o.get(t, "") if ty == "Number" else o.get(t, "")), t))
            out.append("    </%s>" % typ.upper())
        info = ["    <%s>0</%s>" % (t, t) for t in "COMPANY GROUP LEDGER COSTCATEGORY COSTCENTRE GODOWN STOCKGROUP STOCKITEM VOUCHERTYPE UNIT".split()]
        return envelope(1, out + ["   </COLLECTION>"], ["  <DESC>", "   <CMPINFO>"] + info + ["   </CMPINFO>", "  </DESC>"])
    out = ["<ENVELOPE>"]

    def walk(items, subs):
        for o in items:
            if subs:
                out.append(" <FLDBLANK></FLDBLANK>")
                walk(o.get(subs[0], []), subs[1:])
            else:
                out.extend(" <%s>%s</%s>" % (t, esc(o.get(t, "")), t) for t in tags)
    walk(objs, route[1:])
    return "\r\n".join(out + ["</ENVELOPE>"])


def tx(el, path):
    return (el.findtext(path) or "").strip()


def import_voucher(bk, el):
    """Adds the voucher and gives its id, or gives the reason Tally would refuse it."""
    led, itm = [], []

    def need(kind, name, what):
        r = bk.rec(kind, name)
        if not r:
            raise ValueError("%s '%s' does not exist!" % (what, (name or "").strip()))
        return r

    def add(name, a):  # one accounting line per ledger, as in AllLedgerEntries
        e = next((e for e in led if e["l"] == name), None) or led.append({"l": name, "a": 0}) or led[-1]
        e["a"] += a
        return e
    try:
        vt = need("vouchertypes", tx(el, "VOUCHERTYPENAME") or el.get("VCHTYPE"), "Voucher Type")
        date = parse_date(tx(el, "DATE"))
        if not date or date < bk.c["books_from"]:
            raise ValueError("Voucher date '%s' is invalid or before the Books Beginning date!" % tx(el, "DATE"))
        for le in el.findall("LEDGERENTRIES.LIST") + el.findall("ALLLEDGERENTRIES.LIST"):
            e = add(need("ledgers", tx(le, "LEDGERNAME"), "Ledger")["name"], number(tx(le, "AMOUNT")))
            e.setdefault("b", []).extend([tx(b, "NAME"), tx(b, "BILLTYPE"), number(tx(b, "AMOUNT"))] for b in le.findall("BILLALLOCATIONS.LIST"))
            e.setdefault("cc", []).extend([tx(c, "CATEGORY"), [[need("costcentres", tx(x, "NAME"), "Cost Centre")[2], number(tx(x, "AMOUNT"))]
                                                              for x in c.findall("COSTCENTREALLOCATIONS.LIST")]]
                                          for c in le.findall("CATEGORYALLOCATIONS.LIST"))
        for ie in el.findall("ALLINVENTORYENTRIES.LIST") + el.findall("INVENTORYENTRIES.LIST"):
            item, sign = need("stockitems", tx(ie, "STOCKITEMNAME"), "Stock Item"), 1 if yes(tx(ie, "ISDEEMEDPOSITIVE")) else -1
            q, a, bt, order = sign * abs(number(tx(ie, "BILLEDQTY") or tx(ie, "ACTUALQTY"))), number(tx(ie, "AMOUNT")), [], ["", ""]
            for b in ie.findall("BATCHALLOCATIONS.LIST"):
                gd = [need("godowns", n, "Godown")[2] if n else "" for n in (tx(b, "GODOWNNAME"), tx(b, "DESTINATIONGODOWNNAME"))]
                bq = tx(b, "BILLEDQTY") or tx(b, "ACTUALQTY")
                bt.append([tx(b, "BATCHNAME")] + gd + [sign * abs(number(bq)) if bq else q, number(tx(b, "AMOUNT")) if tx(b, "AMOUNT") else a])
                order = [tx(b, "ORDERNO"), parse_date(tx(b, "ORDERDUEDATE")) or ""] if tx(b, "ORDERNO") else order
            for acc in ie.findall("ACCOUNTINGALLOCATIONS.LIST"):
                add(need("ledgers", tx(acc, "LEDGERNAME"), "Ledger")["name"], number(tx(acc, "AMOUNT")))
            desc = " ".join(x.text.strip() for x in ie.iter("BASICUSERDESCRIPTION") if x.text and x.text.strip())
            itm.append({"i": item["name"], "q": q, "r": number(tx(ie, "RATE")), "a": a, "bt": bt, "o": order, "d": desc})
        party = need("ledgers", tx(el, "PARTYLEDGERNAME"), "Ledger")["name"] if tx(el, "PARTYLEDGERNAME") else ""
    except ValueError as e:
        return str(e)
    no = tx(el, "VOUCHERNUMBER")
    if not no and vt[4] == "Automatic":
        no = str(1 + max([int(v["no"]) for v in bk.d["vouchers"] if v["type"] == vt[2] and v["no"].isdigit()] or [0]))
    for e in led:  # a bill left unnamed takes the voucher number
        for b in e.get("b", []):
            b[0] = b[0] or no
    i, alt = bk.next_id()
    bk.d["vouchers"].append({"id": i, "alt": alt, "date": date, "type": vt[2], "no": no, "ref": tx(el, "REFERENCE"), "narr": tx(el, "NARRATION"),
                             "party": party, "pos": tx(el, "PLACEOFSUPPLY"), "inv": int(yes(tx(el, "ISINVOICE"))),
                             "opt": int(yes(tx(el, "ISOPTIONAL"))), "led": led, "itm": itm})
    return i


def import_ledger(bk, el):
    """Creates or alters the ledger: ("created" or "altered", id), or the reason it is refused."""
    name, parent = (el.get("NAME") or tx(el, "NAME.LIST/NAME")).strip(), bk.rec("groups", tx(el, "PARENT"))
    if not name or not parent:
        return "No valid names!" if not name else "Group '%s' does not exist!" % tx(el, "PARENT")
    r, created = bk.rec("ledgers", name), not bk.rec("ledgers", name)
    if created:
        r = {"name": name}
        bk.d["ledgers"].append(r)
        r["id"], r["alt"] = bk.next_id()
    else:
        bk.d["last_alter"] += 1
        r["alt"] = bk.d["last_alter"]
    addr = ", ".join(a.text.strip() for a in el.findall("ADDRESS.LIST/ADDRESS") if a.text and a.text.strip())
    r.update(parent=parent[2], email=tx(el, "EMAIL"), mobile=tx(el, "LEDGERMOBILE"), gstin=tx(el, "PARTYGSTIN"),
             reg=tx(el, "GSTREGISTRATIONTYPE") or ("Regular" if tx(el, "PARTYGSTIN") else "Unregistered"),
             mailing=[tx(el, "MAILINGNAME.LIST/MAILINGNAME") or name, addr, tx(el, "LEDSTATENAME") or tx(el, "STATENAME"),
                      tx(el, "COUNTRYNAME"), tx(el, "PINCODE")])
    return ("created" if created else "altered", r["id"])


def import_data(bk, req):
    company = req.findtext("BODY/IMPORTDATA/REQUESTDESC/STATICVARIABLES/SVCURRENTCOMPANY")
    errors, created, altered, last_vch, last_mid = [], 0, 0, 0, 0
    if bk.d is None:
        errors.append("Could not set 'SVCurrentCompany' to '%s'." % company.strip())
    else:
        for msg in req.findall("BODY/IMPORTDATA/REQUESTDATA/TALLYMESSAGE"):
            for el in msg:
                if el.tag == "VOUCHER":
                    res = import_voucher(bk, el)
                    if isinstance(res, int):
                        created, last_vch = created + 1, res
                elif el.tag == "LEDGER":
                    res = import_ledger(bk, el)
                    if isinstance(res, tuple):
                        created, altered, last_mid = created + (res[0] == "created"), altered + (res[0] == "altered"), res[1]
                else:
                    res = "Import of %s is not supported by this stand-in" % el.tag
                if isinstance(res, str):
                    errors.append(res)
    bk.changed = bk.changed or bool(created or altered)
    rows = [" <LINEERROR>%s</LINEERROR>" % esc(e) for e in errors]
    rows += [" <%s>%d</%s>" % (k, v, k) for k, v in (("CREATED", created), ("ALTERED", altered), ("DELETED", 0), ("LASTVCHID", last_vch),
                                                     ("LASTMID", last_mid), ("COMBINED", 0), ("IGNORED", 0), ("ERRORS", len(errors)), ("CANCELLED", 0))]
    return "\r\n".join(["<RESPONSE>"] + rows + ["</RESPONSE>"])


def answer(state_dir, body):
    try:
        req = ET.fromstring(body)
    except ET.ParseError:
        return UNKNOWN
    what = req.findtext("HEADER/TALLYREQUEST", "").strip().lower()
    with LOCK:
        if what.startswith("import"):
            bk = Books(load(state_dir), req.findtext("BODY/IMPORTDATA/REQUESTDESC/STATICVARIABLES/SVCURRENTCOMPANY"))
            reply = import_data(bk, req)
        elif what.startswith("export"):
            statics = {e.tag: (e.text or "").strip() for e in req.findall("BODY/DESC/STATICVARIABLES/*")}
            company = statics.get("SVCURRENTCOMPANY")
            bk = Books(load(state_dir), company)
            if bk.d is None:
                return error_envelope("Could not set 'SVCurrentCompany' to '%s'." % company)
            reply = export(bk, req, statics)
        else:
            return UNKNOWN
        if bk.changed:
            save(state_dir, bk.all)
        return reply


class Handler(BaseHTTPRequestHandler):
    def reply(self, text, charset):
        data = text.encode("utf-16-le" if charset == "utf-16" else "utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=" + charset)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")  # as HTTP/1.0 implies; unsaid, mono's client under load sends a request on the closing connection
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.reply("<RESPONSE>TallyPrime Server is Running</RESPONSE>", "utf-8")

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        m = re.search(r"charset=([\w-]+)", self.headers.get("Content-Type", ""), re.I)
        cs = "utf-16" if (m and m.group(1).lower().startswith("utf-16")) or raw[1:2] == b"\0" else "utf-8"
        body = raw.decode("utf-16" if raw[:2] in (b"\xff\xfe", b"\xfe\xff") else "utf-16-le") if cs == "utf-16" else raw.decode("utf-8", "replace")
        try:
            text = answer(self.server.state_dir, body.lstrip("\ufeff"))
        except Exception as e:  # a request the stand-in cannot read gets Tally's own refusal
            self.log_message("%r", e)
            text = UNKNOWN
        self.reply(text, cs)

    def log_message(self, fmt, *args):
        sys.stderr.write("tally-stub: %s\n" % (fmt % args))


def main():
    ap = argparse.ArgumentParser(description="Tally stand-in")
    ap.add_argument("command", nargs="?", default="serve", choices=["serve", "vouchers", "delete-voucher"])
    ap.add_argument("guid", nargs="?")
    ap.add_argument("--port", type=int, default=9000)
    ap.add_argument("--state", default=os.path.join(os.path.expanduser("~"), ".tally-stub"))
    ap.add_argument("--company")
    a = ap.parse_intermixed_args()
    if a.command == "serve":
        load(a.state)
        srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
        srv.state_dir = a.state
        print("Tally stand-in on http://127.0.0.1:%d, state in %s" % (a.port, a.state), flush=True)
        srv.serve_forever()
    with LOCK:
        bk = Books(load(a.state), a.company)
        if bk.d is None:
            sys.exit("no company named %s" % a.company)
        if a.command == "vouchers":
            for v in bk.d["vouchers"]:
                print(bk.guid(v["id"]), v["date"], v["type"], v["no"], v["alt"], sep="\t")
            return
        left = [v for v in bk.d["vouchers"] if bk.guid(v["id"]) != (a.guid or "").lower()]
        if len(left) == len(bk.d["vouchers"]):
            sys.exit("no voucher with guid %s" % a.guid)
        bk.d["vouchers"] = left
        save(a.state, bk.all)
        print("deleted", a.guid)


if __name__ == "__main__":
    main()
