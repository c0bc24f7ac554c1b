using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.IO;
using System.Data.SQLite;
using System.Data;
using Newtonsoft.Json;

namespace BrariVia
{
    class SQLiteDatabase
    {
        private String dbConnection;
        /// <summary>
        /// Static, so every SQLiteDatabase instance and every call share one open connection.
        /// </summary>
        public static SQLiteConnection cnn;
        /// <summary>
        /// Besides building the connection string, this sets the global Globals.DataFileName that
        /// OpenDatabase checks.
        /// </summary>
        public SQLiteDatabase()
        {
            Globals.DataFileName = Path.Combine(Globals.appDataPath, "local.db");
            dbConnection = "Data Source = " + Globals.DataFileName + "; Version = 3; New = false; Compress = True;";
        }

        //opens the db connection and stays open
        public bool OpenDatabase()
        {
            try
            {
                // When the connection is already open, nothing is done and the method still
                // returns true.
                if ((cnn == null) || (cnn.State == System.Data.ConnectionState.Closed))
                {
                    if (File.Exists(Globals.DataFileName))
                    {
                        cnn = new SQLiteConnection(dbConnection, true);
                        cnn.Open();
                        ExecuteDBScripts(DBScripts.Pragma, false);
                        // When no db_version row exists, ExecuteScalar returns an empty string and
                        // the migration check is skipped.
                        string dbVersion = Globals.db.ExecuteScalar("select conf_val from configuration where conf_key = 'db_version'");
                        if (!dbVersion.Equals(""))
                        {
                            Version ver = new Version(Globals.dbVersion);
                            Version dbVer = new Version(dbVersion);
                            // For example, a stored "1.2" against Globals.dbVersion "1.3" compares
                            // to -1 and runs the migration script. A version string without at
                            // least major.minor makes the Version constructor throw, and the catch
                            // below returns false.
                            if (dbVer.CompareTo(ver) < 0)
                            {
                                Globals.writeLog("OpenDatabase", "Database Migration from vesion " + dbVer + "to " + ver );
                                ExecuteDBScripts(DBScripts.Migrate, false);
                            }
                        }
                    }  // DB file not exist
                    else
                    {
                        // The folder must exist before SQLite can create local.db inside it.
                        if (!Directory.Exists(Globals.appDataPath))
                        {
                            Directory.CreateDirectory(Globals.appDataPath);
                        }
                        cnn = new SQLiteConnection(dbConnection, true);
                        cnn.Open();
                        ExecuteDBScripts(DBScripts.Pragma, false);
                        // Tables are created before the static data is inserted into them.
                        ExecuteDBScripts(DBScripts.CreateTables, false);
                        ExecuteDBScripts(DBScripts.InsertStaticData, false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.writeLog("opendatabase", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// strJson is a JSON object whose Query property is an array of SQL strings, run in array
        /// order, for example {"Query":["create table t(id)","insert into t values(1)"]}.
        /// </summary>
        public void ExecuteDBScripts(string strJson, bool asTransaction)
        {
            string command="";
            try
            {
                dynamic data = JsonConvert.DeserializeObject(strJson);
                using (var cmd = new SQLiteCommand(cnn))
                {
                    if (asTransaction)
                    {
                        cmd.CommandText = "BEGIN TRANSACTION";
                        cmd.ExecuteNonQuery();
                    }
                    foreach (var kvp in data.Query)
                    {
                        cmd.CommandText = (string)kvp;
                        // Keeps the statement being run, so the log names the one that failed.
                        command = (string)kvp;
                        cmd.ExecuteNonQuery();
                    }
                    if (asTransaction)
                    {
                        cmd.CommandText = "END TRANSACTION";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception ex)
            {
                Globals.writeLog("ExecuteDBScripts", strJson + ", command = " + command + ", Exception = " + ex.ToString());
                // AutoCommit is false while the BEGIN is still open, so the rollback runs only
                // when a transaction is actually pending.
                if (asTransaction && !cnn.AutoCommit)
                {
                    using (var rollback = new SQLiteCommand("ROLLBACK", cnn)) { rollback.ExecuteNonQuery(); }
                }
                // Unlike the other helpers this rethrows; OpenDatabase catches it and returns
                // false.
                throw;
            }
        }
        public void ExportDatabase(string destination)
        {
            using (var exportCnn = new System.Data.SQLite.SQLiteConnection(string.Format("Data Source={0}", destination)))
            {
                exportCnn.Open();
                // A page count of -1 copies the whole main database in one step into the
                // destination file.
                cnn.BackupDatabase(exportCnn, "main", "main", -1, null, 0);
            }
        }
        //Close the database connection
        public void CloseDatabase()
        {
            if (cnn.State == ConnectionState.Open)
            {
                cnn.Close();
            }
        }

        // get the datatable corresponding to sql query    
        public DataTable GetDataTable(string sql)
        {
            DataTable dt = new DataTable();
            try
            {
                // The result of OpenDatabase is ignored; if opening fails, the query throws and
                // the catch returns the empty table.
                if (cnn == null)
                {
                    OpenDatabase();
                }
                else if (cnn.State == System.Data.ConnectionState.Closed)
                {
                    OpenDatabase();
                }
                using (SQLiteCommand mycommand = new SQLiteCommand(cnn) { CommandText = sql })
                using (SQLiteDataReader reader = mycommand.ExecuteReader())
                {
                    dt.Load(reader);
                }
            }
            catch (Exception e)
            {
                Globals.writeLog("GetDataTable", "Sql = " + sql + ", error = " + e.ToString());
            }
            // On failure the table is empty, the same shape as a query with no rows.
            return dt;
        }

        /// <summary>
        /// sql is expected to return a current maximum id: "" (no rows) gives 1, "41" gives 42, and
        /// a failure is logged and gives 0.
        /// </summary>
        public int GetNextId(string sql)
        {
            int nextId=0;
            try
            {
                string id = ExecuteScalar(sql);
                if (id  == "")
                {
                    nextId = 1;
                }
                else
                {
                    nextId = Convert.ToInt32(id) + 1;
                }
            }
            catch (Exception ex)
            {
                Globals.writeLog("GetNextId", ex.ToString());
            }
            return nextId;
        }

        public long ExecuteNonQuery(string sql, bool writeToSql = false, string tablename = "")
        {
            try
            {
                if (cnn == null)
                {
                    OpenDatabase();
                }
                else if (cnn.State == System.Data.ConnectionState.Closed)
                {
                    OpenDatabase();
                }
                // The copy sent to Globals.writeSql swaps SQLite's local-time expression for
                // now(), while SQLite itself runs the original text.
                if (writeToSql)
                {
                    string s = sql.Replace("datetime('now','localtime')", "now()");
                    Globals.writeSql(s);
                }

                if (tablename != "")
                {
                    // The statement and a max(id) query run together through ExecuteScalar, which
                    // returns that max id. If it comes back as "", Convert.ToInt64 throws and the
                    // method returns 0.
                    string s1 = sql + ";select max(id) from " + tablename;
                    string id = this.ExecuteScalar(s1);
                    return Convert.ToInt64(id);
                }
                else
                {
                    using (SQLiteCommand myCommand = new SQLiteCommand(cnn))
                    {
                        myCommand.CommandText = sql;
                        myCommand.ExecuteNonQuery();
                    }
                    // This is the connection's last inserted rowid, whatever kind of statement
                    // just ran.
                    return cnn.LastInsertRowId;
                }
            }
            catch (System.Exception ex)
            {
                Globals.writeLog("ExecuteNonQuery", "Sql = " + sql + ",Exception = " + ex.ToString());
            }
            // Reached only after an exception, so callers get 0 instead of an error.
            return 0;
        }

        public string ExecuteScalar(string sql)
        {
            try
            {
                if (cnn == null)
                {
                    OpenDatabase();
                }
                else if (cnn.State == System.Data.ConnectionState.Closed)
                {
                    OpenDatabase();
                }
                object value;
                using (SQLiteCommand myCommand = new SQLiteCommand(cnn))
                {
                    myCommand.CommandText = sql;
                    value = myCommand.ExecuteScalar();
                }
                // No row gives null and yields ""; a NULL column gives DBNull, whose ToString is
                // also "".
                if (value != null)
                {
                    return value.ToString();
                }
                return "";
            }
            catch (System.Exception ex)
            {
                Globals.writeLog("ExecuteScalar", "Sql = " + sql + ",Exception = " + ex.ToString());
                return "";
            }
        }

        //Allows the programmer to update rows
        public bool Update(String tableName, Dictionary<String, String> data, String where)
        {
            String vals = "";
            Boolean returnCode = true;
            if (data.Count >= 1)
            {
                foreach (KeyValuePair<String, String> val in data)
                {
                    // Single quotes are doubled, so a value O'Neil becomes ' name = 'O''Neil','.
                    // Keys and the where text are inserted as given.
                    vals += String.Format(" {0} = '{1}',", val.Key.ToString(), val.Value.ToString().Replace("'", "''"));
                }
                vals = vals.Substring(0, vals.Length - 1);
            }
            try
            {
                ExecuteNonQuery(String.Format("update {0} set {1} where {2};", tableName, vals, where),true);
            }
            catch
            {
                returnCode = false;
            }
            return returnCode;
        }

        //Allows the programmer to delete rows
        public bool Delete(String tableName, String where)
        {
            Boolean returnCode = true;
            try
            {
                    // tableName and where go into the statement unchanged.
                    ExecuteNonQuery(String.Format("delete from {0} where {1};", tableName, where),true);
            }
            catch (Exception fail) {
                Globals.writeLog("Delete", fail.ToString());
                returnCode = false;
            }

            return returnCode;
        }

        //Allows the programmer to insert into the database
        public bool Insert(String tableName, Dictionary<String, String> data)
        {
            String columns = "";
            String values = "";
            Boolean returnCode = true;

            foreach (KeyValuePair<String, String> val in data)
            {
                columns += String.Format(" {0},", val.Key.ToString());
                // Every value is written as a quoted text literal, and a null value becomes ''.
                values += String.Format(" '{0}',", (val.Value ?? "").Replace("'", "''"));
            }
            // With an empty dictionary, Substring gets length -1 and throws outside the try, so
            // data needs at least one entry.
            columns = columns.Substring(0, columns.Length - 1);
            values = values.Substring(0, values.Length - 1);
            try
            {
                ExecuteNonQuery(String.Format("insert into {0}({1}) values({2});", tableName, columns, values),true);
            }
            catch (Exception fail)
            {
                Globals.writeLog("Insert", fail.ToString());
                returnCode = false;
            }
            return returnCode;
        }
    }
}
