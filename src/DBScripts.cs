namespace BrariVia {
    public class DBScripts
    {
        public static string Pragma
        {
            get
            {
                // synchronous OFF and journal_mode OFF stop SQLite from waiting on disk flushes
                // and from keeping a rollback journal, trading crash safety for speed. auto_vacuum
                // and encoding only take effect on a database that has no tables yet, so this
                // script has to run before CreateTables.
                return "{\"Query\" : [\"PRAGMA synchronous = OFF\",\"PRAGMA journal_mode = OFF\",\"PRAGMA auto_vacuum  = 1\",\"PRAGMA automatic_index = ON\",\"PRAGMA encoding = 'UTF-8'\"]}";
            }
        }
        /// <summary>
        /// Tables come first in the array and indexes last, since each CREATE INDEX needs its table
        /// to exist already. No statement uses IF NOT EXISTS, so running this script on a database
        /// that already holds these tables fails at the first statement.
        /// </summary>
        public static string CreateTables
        {
            get
            {
                // Every statement is a JSON string, so quotes inside the SQL must stay escaped.
                // clients declares UNIQUE(email, status), but idx_unq_client_email further down
                // makes email unique on its own, so a second row with the same email fails
                // whatever its status. company_finyear rows are kept unique per company, machine
                // and date range by idx_unq_comp_finyear.
                return "{\"Query\" : [\"CREATE TABLE clients (client_id INTEGER,name VARCHAR (100)  COLLATE NOCASE, email VARCHAR (100)  COLLATE NOCASE, device_info VARCHAR (500)  COLLATE NOCASE, status VARCHAR (20)  COLLATE NOCASE, lastupdated DATETIME DEFAULT (CURRENT_TIMESTAMP), CONSTRAINT unq_email_status UNIQUE (email, status))\"" +
                 ",\"CREATE TABLE tally_stats (name VARCHAR (15), stat INTEGER,info INTEGER, lastupdated DATETIME DEFAULT (CURRENT_TIMESTAMP))\"" +
                 ",\"CREATE TABLE configuration (conf_key  text, conf_val text) \"" +
                 ",\"CREATE TABLE app_permissions(id INTEGER UNIQUE, head TEXT COLLATE NOCASE, component TEXT COLLATE NOCASE, display_name TEXT COLLATE NOCASE, scope VARCHAR(1), remarks VARCHAR(200), status INT, rownum INTEGER)\"" +
                 ",\"CREATE TABLE client_comp_permissions (client_id INTEGER,machine_id INTEGER,comp_id varchar(64),perm_id INTEGER,status BOOLEAN,lastupdated DATETIME DEFAULT (CURRENT_TIMESTAMP))\"" +
                 ",\"CREATE TABLE company (id INTEGER PRIMARY KEY AUTOINCREMENT UNIQUE,machine_id INT,guid varchar(64) not null, alterid integer,name TEXT COLLATE NOCASE, starttime_from DATETIME, books_from DATETIME, ending_at DATETIME, lastvoucher_date DATETIME, thisyear_begin DATETIME, cheque_name TEXT COLLATE NOCASE, contact_name TEXT COLLATE NOCASE, contact_phone TEXT COLLATE NOCASE, contact_email TEXT COLLATE NOCASE, website TEXT COLLATE NOCASE, address1 TEXT COLLATE NOCASE, address2 TEXT COLLATE NOCASE, address3 TEXT COLLATE NOCASE, state TEXT COLLATE NOCASE, pincode TEXT COLLATE NOCASE, country TEXT COLLATE NOCASE, incometax_no TEXT COLLATE NOCASE, gst_no TEXT COLLATE NOCASE, comp_code TEXT COLLATE NOCASE, destination TEXT COLLATE NOCASE, selected BOOLEAN, inTally BOOLEAN, lastUpdated DATETIME DEFAULT (CURRENT_TIMESTAMP))\"" +
                 ",\"CREATE TABLE company_finyear (id INTEGER PRIMARY KEY AUTOINCREMENT UNIQUE,finyear_id INTEGER,comp_id varchar(64),machine_id int,name TEXT COLLATE NOCASE, year_start TEXT COLLATE NOCASE, year_end TEXT COLLATE NOCASE,start_date TEXT COLLATE NOCASE, end_date TEXT COLLATE NOCASE,selected BOOLEAN,lastUpdated DATETIME DEFAULT (CURRENT_TIMESTAMP))\"" +
                 ",\"CREATE TABLE data_entry (id INTEGER PRIMARY KEY AUTOINCREMENT UNIQUE, req_id INT not null, req_type varchar(10), status TINYINT(1), status_desc varchar(200))\""+
                 ",\"CREATE UNIQUE INDEX idx_unq_company ON company(guid)\"" +
                 ",\"CREATE UNIQUE INDEX idx_unq_perm ON client_comp_permissions (client_id,machine_id,comp_id,perm_id)\"" +
                 ",\"CREATE UNIQUE INDEX idx_unq_client_email ON clients(email)\"" +
                 ",\"CREATE UNIQUE INDEX idx_unq_comp_finyear ON company_finyear(comp_id,machine_id,start_date,end_date)\"" +
                 "]}";
            }
        }
        /// <summary>
        /// Seeds rows into tables that CreateTables makes; the app_permissions id column is UNIQUE,
        /// so a second run of this script cannot insert those rows again.
        /// </summary>
        public static string InsertStaticData
        {
            get
            {
                // Globals.dbVersion is spliced as it stands between single quotes, so the stored
                // db_version is its string form. tally_stats rows give only name, leaving stat and
                // info NULL and lastupdated at CURRENT_TIMESTAMP. Permission ids 1 to 16 equal
                // their rownum; ids 13 and 16 are seeded with status 0 and the others with 1.
                return "{\"Query\" : [\"insert into configuration values ('db_version','" + Globals.dbVersion + "')\"" +
                        ",\"insert into configuration values ('party_perm_flag','0')\"" +
                        ",\"insert into tally_stats(name) values ('group')\"" +
                        ",\"insert into tally_stats(name) values ('ledger')\"" +
                        ",\"insert into tally_stats(name) values ('vouchertype')\"" +
                        ",\"insert into tally_stats(name) values ('uom')\"" +
                        ",\"insert into tally_stats(name) values ('godown')\"" +
                        ",\"insert into tally_stats(name) values ('stock_group')\"" +
                        ",\"insert into tally_stats(name) values ('stock_item')\"" +
                        ",\"insert into tally_stats(name) values ('cost_category')\"" +
                        ",\"insert into tally_stats(name) values ('cost_centre')\"" +
                        ",\"insert into tally_stats(name) values ('voucher')\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (1,'Dashboard','Sales','Sales','P',1,1)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (2,'Dashboard','Purchase','Purchase','P',1,2)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (3,'Dashboard','Expenses','Expenses','P',1,3)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (4,'Dashboard','Receipt','Receipt','P',1,4)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (5,'Dashboard','Payment','Payment','P',1,5)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (6,'Dashboard','OutstandingReceivable','Receivable','P',1,6)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (7,'Dashboard','OutstandingPayable','Payable','P',1,7)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (8,'Dashboard','CashInBank','Cash in Hand','P',1,8)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (9,'Dashboard','BankAccount','Bank Balance','P',1,9)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (10,'Stock','Stock','Stock','',1,10)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (11,'Reports','Day Book','Day Book Report','P',1,11)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (12,'Reports','Profit & Loss','Profit & Loss Report','',1,12)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (13,'Reports','Cash Flow','Cash Flow Report','',0,13)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (14,'Reports','Balance Sheet','Balance Sheet Report','',1,14)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (15,'Ledger','Ledger','Ledger','P',1,15)\"" +
                        ",\"insert into app_permissions(id,head,component,display_name,scope,status,rownum) values (16,'Stock','StockPurchase','Stock Purchase Cost','',0,16)\"" +
                        "]}";
            }
        }
        public static string Migrate
        {
            get
            {
                // An empty Query array, so this script carries no statements.
                return "{\"Query\" : []}";
            }
        }
    }
}
