# A stand-in for the product's cloud API (desktop/* endpoints), which cannot be had here.
"""Serve:   python3 stubs/cloud_stub.py --port 8090 --state DIR      (127.0.0.1 only)
Tester:  python3 stubs/cloud_stub.py add-user  --state DIR --machine N --name .. --email .. --device ..
         python3 stubs/cloud_stub.py add-entry --state DIR --machine N --company NAME
                 --type invoice|voucher|party|quotation --json '{...}'   (or --json @file.json)
         python3 stubs/cloud_stub.py show --state DIR
All state lives in DIR: cloud.db (machines, users, requests, entries, acks), machine-N.db (the
tables each machine's uploaded scripts build) and uploads/ (the zips as received)."""
import argparse, datetime, io, json, os, re, sqlite3, sys, threading, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STATE = '.'
LOCK, APPLY = threading.Lock(), threading.Lock()  # cloud.db writes; script runs
TYPES = ('invoice', 'voucher', 'party', 'quotation')
SCHEMA = """
create table if not exists machines(id integer primary key autoincrement, desktop_id unique, enc_key,
  version, os_name, os_serial, os_arch, ip, online, registered, last_seen, subscription, sub_end,
  trial_end, bot_msg, show_wn default 0, show_cont default 0, show_contno default 0, premise_id default 0);
create table if not exists users(client_id integer primary key autoincrement, machine_id, name, email,
  device_info, status, added);
create table if not exists permissions(machine_id, user_id, company_id, perm_id, status);
create table if not exists requests(id integer primary key autoincrement, machine_id, filename, status,
  statements default 0, applied default 0, skipped default 0, error, received, done);
create table if not exists skipped(request_id, stmt, error);
create table if not exists entries(id integer primary key autoincrement, machine_id, company, type, body,
  status default 0, status_desc, added, updated);
create table if not exists acks(id integer primary key autoincrement, machine_id, endpoint, body, at);
"""


def now():
    return datetime.datetime.now().strftime('%Y-%m-%d %H:%M:%S')


def cloud():
    db = sqlite3.connect(os.path.join(STATE, 'cloud.db'), timeout=30)
    db.row_factory = sqlite3.Row
    db.executescript(SCHEMA)
    return db


def mdb_path(mid):
    return os.path.join(STATE, 'machine-%d.db' % mid)


def mdb(mid):
    db = sqlite3.connect(mdb_path(mid), timeout=30, isolation_level=None)
    db.create_function('now', 0, now)  # the desktop writes MySQL's now() for datetime('now')
    return db


class Fail(Exception):
    pass


def parse(raw):
    """JSON body -> dict with lower-cased keys; {"data":{...}} is unwrapped. A body that is not
    JSON is refused, as the API refuses it."""
    obj = json.loads(raw.decode('utf-8', 'replace').lstrip('\ufeff'), strict=False)
    if not isinstance(obj, dict):
        return {}
    if isinstance(obj.get('data'), dict):
        obj = dict(obj, **obj.pop('data'))
    return {k.lower(): v for k, v in obj.items()}


def machine(db, b):
    try:
        mid = int(str(b.get('machineid', '')).strip())
    except ValueError:
        raise Fail('no machineId')
    row = db.execute('select * from machines where id=?', (mid,)).fetchone()
    if row is None:
        raise Fail('unknown machine %d' % mid)
    return row


def users(db, mid):
    rows = db.execute("select client_id,name,email,device_info,status from users where machine_id=? "
                      "and status in ('PENDING','APPROVED') order by client_id", (mid,))
    return [dict(r) for r in rows]


# ---- endpoints: f(db, body dict, raw bytes, headers) -> reply (dict, or exact text) ----

def registration(db, b, raw, hdr):
    did = str(b.get('desktopid', ''))
    vals = [b.get(k, '') for k in ('enckey', 'desktopversion', 'osname', 'osserial', 'osarch')]
    row = db.execute('select id from machines where desktop_id=?', (did,)).fetchone()
    if row:
        db.execute('update machines set enc_key=?,version=?,os_name=?,os_serial=?,os_arch=?,last_seen=? '
                   'where id=?', vals + [now(), row['id']])
        return {'status': 'SUCCESS', 'data': {'machineId': row['id']}}
    today = datetime.date.today()
    trial = (today + datetime.timedelta(days=30)).isoformat()
    cur = db.execute('insert into machines(desktop_id,enc_key,version,os_name,os_serial,os_arch,registered,'
                     'last_seen,subscription,sub_end,trial_end,bot_msg) values(?,?,?,?,?,?,?,?,?,?,?,?)',
                     [did] + vals + [today.isoformat(), now(), 'TRIAL', trial, trial,
                                     'Scan the QR code with the phone app to pair it with this desktop.'])
    return {'status': 'SUCCESS', 'data': {'machineId': cur.lastrowid}}


def record_ip(db, m, b):
    db.execute('update machines set ip=coalesce(?,ip),online=coalesce(?,online),last_seen=? where id=?',
               (b.get('ipaddress'), b.get('isonline'), now(), m['id']))


def check_internet(db, b, raw, hdr):
    m = machine(db, b)
    record_ip(db, m, b)
    left = (datetime.date.fromisoformat(m['trial_end']) - datetime.date.today()).days
    if m['subscription'] != 'TRIAL':
        msg = 'Subscription %s active till %s.' % (m['subscription'], m['sub_end'])
    elif left >= 0:
        msg = 'Your trial ends in %d day(s), on %s.' % (left, m['trial_end'])
    else:
        msg = 'Your trial ended on %s.' % m['trial_end']
    return {'status': 'SUCCESS', 'data': {
        'showWN': m['show_wn'], 'showCONT': m['show_cont'], 'showCONTNO': m['show_contno'],
        'premiseID': m['premise_id'], 'trialEnd': m['trial_end'], 'message': msg,
        'subscription': m['subscription'], 'subEnd': m['sub_end'], 'botMSG': m['bot_msg']}}


def update_ip(db, b, raw, hdr):
    m = machine(db, b)
    record_ip(db, m, b)
    return {'status': 'SUCCESS', 'data': users(db, m['id'])}


def connected_users(db, b, raw, hdr):
    return {'status': 'SUCCESS', 'data': users(db, machine(db, b)['id'])}


def block_user(db, b, raw, hdr):
    m = machine(db, b)
    st = 'PENDING' if str(b.get('block', '1')) == '0' else 'BLOCKED'
    cur = db.execute('update users set status=? where machine_id=? and client_id=?',
                     (st, m['id'], str(b.get('userid'))))
    return {'status': 'TRUE' if cur.rowcount else 'FALSE'}


def assign_permissions(db, b, raw, hdr):
    m = machine(db, b)
    uid = str(b.get('userid'))
    if not db.execute('select 1 from users where machine_id=? and client_id=?', (m['id'], uid)).fetchone():
        return {'status': 'FAIL', 'message': 'unknown user'}
    db.execute('delete from permissions where machine_id=? and user_id=?', (m['id'], uid))
    for p in b.get('permissions') or []:
        p = {k.lower(): v for k, v in p.items()}
        db.execute('insert into permissions values(?,?,?,?,?)',
                   (m['id'], int(uid), p.get('companyid'), p.get('permid'), p.get('status')))
    db.execute("update users set status='APPROVED' where machine_id=? and client_id=?", (m['id'], uid))
    return {'status': 'SUCCESS'}


def push_data(db, b, raw, hdr):
    bnd = re.search(r'boundary="?([^";]+)"?', hdr.get('Content-Type', ''))
    if not bnd:
        return {'status': 'FAIL', 'message': 'not multipart/form-data'}
    fields, fname, data = {}, '', None
    for part in raw.split(b'--' + bnd.group(1).encode())[1:]:
        if part.startswith(b'--'):
            break
        head, _, body = part.lstrip(b'\r\n').partition(b'\r\n\r\n')
        body = body[:-2] if body.endswith(b'\r\n') else body
        head = head.decode('utf-8', 'replace')
        name, fn = re.search(r'\bname="([^"]*)"', head), re.search(r'filename="([^"]*)"', head)
        if fn:
            fname, data = fn.group(1), body
        elif name:
            fields[name.group(1)] = body.decode('utf-8', 'replace')
    fname = re.split(r'[\\/]', fname or fields.get('filename', ''))[-1]
    mm = re.match(r'(\d+)-', fname)
    if data is None or not mm:
        return {'status': 'FAIL', 'message': 'no file part named <machineId>-<time>.zip'}
    m = machine(db, {'machineid': mm.group(1)})
    rid = db.execute("insert into requests(machine_id,filename,status,received) values(?,?,'PENDING',?)",
                     (m['id'], fname, now())).lastrowid
    db.commit()
    os.makedirs(os.path.join(STATE, 'uploads'), exist_ok=True)
    with open(os.path.join(STATE, 'uploads', '%d-%s' % (rid, fname)), 'wb') as f:
        f.write(data)
    threading.Thread(target=apply_upload, args=(rid, m['id'], m['enc_key'] or '', data), daemon=True).start()
    return {'status': 'SUCCESS', 'data': {'requestId': rid}}


INSERT = re.compile(r'\s*(?:insert|replace)\s+into\s+[`"]?(\w+)[`"]?\s*\(([^)]*)\)', re.I)
UPDATE = re.compile(r'\s*update\s+[`"]?(\w+)[`"]?\s+set\s', re.I)


def ensure(db, table, cols):
    """Creates the table (untyped columns) or adds the columns it lacks."""
    have = [r[1].lower() for r in db.execute('pragma table_info("%s")' % table)]
    if not have:
        db.execute('create table "%s" (%s)' % (table, ','.join('"%s"' % c for c in cols)))
    for c in cols:
        if have and c.lower() not in have:
            db.execute('alter table "%s" add column "%s"' % (table, c))
            have.append(c.lower())


def run(db, stmt):
    # MySQL's "delete from T alias where" is SQLite's "delete from T as alias where".
    stmt = re.sub(r'^(\s*delete\s+from\s+\w+\s+)(?!where\b)(\w+\s+where\b)', r'\1as \2', stmt, flags=re.I)
    m = INSERT.match(stmt)
    if m:
        ensure(db, m.group(1), [c.strip(' `"\r\n\t') for c in m.group(2).split(',')])
    for _ in range(50):
        try:
            return db.execute(stmt)
        except sqlite3.OperationalError as e:  # an update naming a column no insert brought yet
            col, up = re.fullmatch(r'no such column: (\w+)', str(e)), UPDATE.match(stmt)
            if not (col and up and db.execute('pragma table_info("%s")' % up.group(1)).fetchone()):
                raise
            ensure(db, up.group(1), [col.group(1)])


def apply_upload(rid, mid, key, data):
    stmts, skipped, applied, err = [], [], 0, ''
    try:
        zf = zipfile.ZipFile(io.BytesIO(data))
        names = [n for n in zf.namelist() if n.lower().endswith('.sq')] or zf.namelist()
        text = zf.read(names[0], pwd=key.encode()).decode('utf-8', 'replace').lstrip('\ufeff')
        stmts = [s.strip() for s in text.split('~|~') if s.strip()]
        if not stmts:
            err = 'the zip holds no script'
    except Exception as e:
        err = 'zip did not open with the machine key: %s' % e
    if not err:
        with APPLY:
            db = mdb(mid)
            db.execute('begin')
            for s in stmts:
                try:
                    if s.lower() == 'commit':
                        db.execute('commit')
                        db.execute('begin')
                    else:
                        run(db, s)
                    applied += 1
                except sqlite3.Error as e:
                    skipped.append((rid, s[:2000], str(e)))
            db.execute('commit')
            db.close()
    with LOCK:
        db = cloud()
        db.execute('update requests set status=?,statements=?,applied=?,skipped=?,error=?,done=? where id=?',
                   ('FAILURE' if err else 'SUCCESS', len(stmts), applied, len(skipped), err, now(), rid))
        db.executemany('insert into skipped values(?,?,?)', skipped)
        db.commit()
        db.close()


def request_status(db, b, raw, hdr):
    row = db.execute('select status from requests where id=?', (str(b.get('requestid')),)).fetchone()
    return {'status': 'SUCCESS', 'data': row['status'] if row else 'FAILURE'}  # unknown id: never pending


def tables_of(d, pattern):
    rows = d.execute("select name from sqlite_master where type='table' and name like ? escape '!'", (pattern,))
    return [r[0] for r in rows]


def cols_of(d, t):
    return [r[1].lower() for r in d.execute('pragma table_info("%s")' % t)]


def alter_id(db, b, raw, hdr):
    m, comp = machine(db, b), str(b.get('companyid', ''))
    d, best = mdb(m['id']), {'mst': 0, 'trn': 0}
    for t in tables_of(d, 'mst!_%') + tables_of(d, 'trn_voucher'):
        if {'alterid', 'comp_id'} <= set(cols_of(d, t)):
            v = d.execute('select max(cast(alterid as integer)) from "%s" where comp_id=?' % t, (comp,)).fetchone()[0]
            best[t[:3]] = max(best[t[:3]], v or 0)
    d.close()
    return {'status': 'SUCCESS', 'data': {'masterId': best['mst'], 'transactionId': best['trn']}}


def company_info(db, b, raw, hdr):
    d, out = mdb(machine(db, b)['id']), []
    if tables_of(d, 'company') and {'guid', 'alterid'} <= set(cols_of(d, 'company')):
        fy = tables_of(d, 'company_finyear')
        rows = d.execute('select guid, max(alterid) from company group by guid order by min(rowid)').fetchall()
        for guid, alt in rows:
            names = [r[0] for r in d.execute('select distinct name from company_finyear where comp_id=? order by name',
                                             (guid,))] if fy else []
            out.append({'guid': guid, 'alterid': alt,
                        'finyearIds': ','.join("'%s'" % str(n).replace("'", "''") for n in names)})
    d.close()
    if not out:
        return '{"data":[],"status":true}'
    return {'data': out, 'status': True}


def auto_voucher(db, b, raw, hdr):
    m, n = machine(db, b), 0
    d = mdb(m['id'])
    if {'numbering_method', 'comp_id'} <= set(cols_of(d, 'mst_vouchertype')):
        n = d.execute("select count(distinct guid) from mst_vouchertype where comp_id=? and numbering_method "
                      "like '%auto%'", (str(b.get('companyid', '')),)).fetchone()[0]
    d.close()
    return {'status': 'SUCCESS', 'data': n}


def data_entry(db, b, raw, hdr):
    m, out = machine(db, b), {}
    for r in db.execute('select * from entries where machine_id=? and status=0 order by id', (m['id'],)):
        comp = out.setdefault(r['company'], dict({'companyName': r['company']}, **{t: [] for t in TYPES}))
        comp[r['type']].append(dict(json.loads(r['body']), id=r['id']))
    return {'status': 'TRUE', 'data': list(out.values())} if out else {'status': 'FALSE', 'data': []}


def update_entries(db, b, raw, hdr):
    m = machine(db, b)
    cur = db.execute('update entries set status=?,status_desc=?,updated=? where machine_id=? and id=? and type=?',
                     (int(b.get('status', 2)), str(b.get('desc', '')), now(), m['id'], str(b.get('id')),
                      str(b.get('type', '')).lower()))
    return {'status': 'SUCCESS' if cur.rowcount else 'FAIL'}


def ack(name):
    def f(db, b, raw, hdr):
        m = machine(db, b)
        db.execute('insert into acks(machine_id,endpoint,body,at) values(?,?,?,?)',
                   (m['id'], name, raw.decode('utf-8', 'replace'), now()))
        return {'status': 'SUCCESS'}
    return f


def clear_data(db, b, raw, hdr):
    m = machine(db, b)
    mid = m['id']
    db.execute('delete from skipped where request_id in (select id from requests where machine_id=?)', (mid,))
    for t in ('users', 'permissions', 'entries', 'requests', 'acks'):
        db.execute('delete from %s where machine_id=?' % t, (mid,))
    if os.path.exists(mdb_path(mid)):
        os.remove(mdb_path(mid))
    up = os.path.join(STATE, 'uploads')
    for f in os.listdir(up) if os.path.isdir(up) else []:
        if re.match(r'\d+-%d-' % mid, f):
            os.remove(os.path.join(up, f))
    return ack('clear-user-data')(db, b, raw, hdr)


ROUTES = {
    'desktop-registartion': registration, 'check-internet-conn': check_internet, 'update-comm-ip': update_ip,
    'get-connected-user': connected_users, 'block-user': block_user, 'assign-permissions': assign_permissions,
    'push-tally-data': push_data, 'push-request-status': request_status, 'get-alter-id': alter_id,
    'get-company-info': company_info, 'get-auto-voucher': auto_voucher, 'check-for-data-entry': data_entry,
    'update-data-entries': update_entries, 'desktop-action-deleted': ack('desktop-action-deleted'),
    'added-user-history': ack('added-user-history'), 'clear-user-data': clear_data,
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'  # answers "Expect: 100-continue", which .NET clients send

    def reply(self, code, obj):
        data = (obj if isinstance(obj, str) else json.dumps(obj, separators=(',', ':'))).encode()
        self.send_response(code)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if 'chunked' in self.headers.get('Transfer-Encoding', '').lower():
            out = b''
            while True:
                n = int(self.rfile.readline().split(b';')[0], 16)
                chunk = self.rfile.read(n + 2)[:n]
                if not n:
                    return out
                out += chunk
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def do_GET(self):
        self.reply(404, {'status': 'FAIL', 'message': 'not found'})

    def do_POST(self):
        raw = self.body()
        path = self.path.split('?')[0].strip('/')
        fn = ROUTES.get(path[len('desktop/'):]) if path.startswith('desktop/') else None
        if fn is None:
            return self.reply(404, {'status': 'FAIL', 'message': 'not found'})
        try:
            b = {} if fn is push_data else parse(raw)
            with LOCK:
                db = cloud()
                try:
                    out = fn(db, b, raw, self.headers)
                    db.commit()
                finally:
                    db.close()
            self.reply(200, out)
        except Fail as e:
            self.reply(200, {'status': 'FAIL', 'message': str(e)})
        except Exception as e:
            self.log_error('%s: %r', path, e)
            self.reply(500, {'status': 'FAIL', 'message': repr(e)})


# ---- tester commands ----

def show(db):
    for m in db.execute('select * from machines'):
        print('machine %d  desktop=%s key=%s ip=%s online=%s %s till %s (trial end %s)' % (
            m['id'], m['desktop_id'], m['enc_key'], m['ip'], m['online'], m['subscription'], m['sub_end'],
            m['trial_end']))
        for u in db.execute('select * from users where machine_id=?', (m['id'],)):
            perms = db.execute('select count(*) from permissions where user_id=?', (u['client_id'],)).fetchone()[0]
            print('  user %d %s <%s> %s: %s, %d permission(s)' % (
                u['client_id'], u['name'], u['email'], u['device_info'], u['status'], perms))
        for r in db.execute('select * from requests where machine_id=? order by id', (m['id'],)):
            print('  request %d %s %s: %s of %s statements applied, %s skipped %s' % (
                r['id'], r['filename'], r['status'], r['applied'], r['statements'], r['skipped'], r['error'] or ''))
            for s in db.execute('select stmt, error from skipped where request_id=? limit 3', (r['id'],)):
                print('    skipped: %s | %s' % (s['error'], s['stmt'][:70]))
        for e in db.execute('select * from entries where machine_id=? order by id', (m['id'],)):
            st = {0: 'PENDING', 1: 'SUCCESS', 2: 'FAILURE'}.get(e['status'], e['status'])
            desc = (e['status_desc'] or '').replace('\n', ' ')
            print('  entry %d %s for %s: %s %s' % (e['id'], e['type'], e['company'], st, desc))
        for a in db.execute('select * from acks where machine_id=? order by id', (m['id'],)):
            print('  ack %d %s at %s' % (a['id'], a['endpoint'], a['at']))
        if os.path.exists(mdb_path(m['id'])):
            d = mdb(m['id'])
            counts = ['%s=%d' % (t, d.execute('select count(*) from "%s"' % t).fetchone()[0])
                      for t in tables_of(d, '%')]
            d.close()
            print('  tables: ' + (' '.join(counts) or 'none'))


def main():
    global STATE
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument('cmd', nargs='?', default='serve', choices=['serve', 'add-user', 'add-entry', 'show'])
    p.add_argument('--state', required=True)
    p.add_argument('--port', type=int, default=8090)
    p.add_argument('--machine', type=int)
    p.add_argument('--name', default='')
    p.add_argument('--email', default='')
    p.add_argument('--device', default='')
    p.add_argument('--company', default='')
    p.add_argument('--type', choices=TYPES)
    p.add_argument('--json', default='{}')
    a = p.parse_args()
    STATE = a.state
    os.makedirs(STATE, exist_ok=True)
    db = cloud()
    if a.cmd == 'serve':
        db.close()
        srv = ThreadingHTTPServer(('127.0.0.1', a.port), Handler)
        print('cloud stand-in on http://127.0.0.1:%d/ state in %s' % (a.port, os.path.abspath(STATE)), flush=True)
        srv.serve_forever()
    elif a.cmd == 'show':
        show(db)
    else:
        try:
            m = machine(db, {'machineid': a.machine})
        except Fail as e:
            sys.exit(str(e))
        if a.cmd == 'add-user':
            cur = db.execute("insert into users(machine_id,name,email,device_info,status,added) "
                             "values(?,?,?,?,'PENDING',?)", (m['id'], a.name, a.email, a.device, now()))
        else:
            body = json.load(open(a.json[1:])) if a.json.startswith('@') else json.loads(a.json)
            if not a.type or not a.company or not isinstance(body, dict):
                sys.exit('add-entry needs --type, --company and a JSON object')
            body.pop('id', None)
            cur = db.execute('insert into entries(machine_id,company,type,body,added) values(?,?,?,?,?)',
                             (m['id'], a.company, a.type, json.dumps(body), now()))
        db.commit()
        print(cur.lastrowid)


if __name__ == '__main__':
    main()
