/*
 * Runs query-server requests against MySQL. A static Init builds a base connection string. Each
 * request method on a SqlProxy instance sets its own database name, binds or inlines the entries
 * of params_, runs xwm.QueryString, and returns a scalar, a row count or id, a table, file bytes
 * or lock data. Every method catches its own exceptions, returns a sentinel value and leaves the
 * message and stack trace in sError. Attachment paths are built under a hashed two-level folder
 * from UniformFileNameHash and then read by the database server.
 */
using xEngine.Connector.ServerSocket;
using xEngine.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Data;
using MySqlConnector;
using xEngine.Framework.Log;
using System.Net.Mail;
using System.ServiceProcess;
using System.IO;

namespace QueryServer
{
    /// <summary>
    /// Each request method first calls SetConnectionDb, which writes the instance field
    /// m_connection, and then reports failure through the instance property sError, so callers read
    /// sError after a sentinel return.
    /// </summary>
    public class SqlProxy
    {
        /// <summary>
        /// Must run before any request, because every method derives its connection from
        /// sConnection. Missing keys fall back to defaults, so an empty dictionary gives a local
        /// server on port 3306 with an empty password.
        /// </summary>
        public static void Init(xParamDictionary param_)
        {
            ConnectionParam = param_.Clone();
            sConnection = "server=" + param_.ParamString("url", "localhost") + ";database=" + param_.ParamString("database", "xlab") + ";port=" + param_.ParamString("port", "3306") + ";user=" + param_.ParamString("user", "xLab") + ";password=" + param_.ParamString("password", "");
        }

        /// <summary>
        /// Base connection string that SetConnectionDb copies and retargets per request.
        /// IsConnected uses it unchanged.
        /// </summary>
        internal static string sConnection { get; set; }

        /// <summary>
        /// Copy of the parameters passed to Init. Nothing shown here reads it.
        /// </summary>
        internal static xParamDictionary ConnectionParam { get; set; }

        public SqlProxy()
        {

        }

        // this request's connection string: requests of other clients run at the same time
        private string m_connection;

        /// <summary>
        /// Rebuilds the base string through MySqlConnectionStringBuilder so that only Database
        /// changes and the other keys stay as Init set them. A null or empty name falls back to the
        /// same default database as Init.
        /// </summary>
        private void SetConnectionDb(string database_)
        {
            m_connection = new MySqlConnectionStringBuilder(sConnection) { Database = string.IsNullOrEmpty(database_) ? "xlab" : database_ }.ConnectionString;
        }

        /// <summary>
        /// Only checks that a connection can be opened with the Init settings. It ignores any
        /// per-request database and leaves sError set when the open throws.
        /// </summary>
        public bool IsConnected()
        {
            try
            {

                using (MySqlConnection connection = new MySqlConnection(sConnection))
                {
                    connection.Open();
                }
                return true;

            }
            catch (Exception ex)
            {
                sError = "IsConnected Error: " + ex.Message + "\n" + ex.StackTrace + "";
                return false;
            }
        }

        /// <summary>
        /// Returns -1 for a NULL or missing result as well as on failure, so only sError tells the
        /// two apart.
        /// </summary>
        public int ScalarInt(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                //try to update connection 
                SetConnectionDb(xwm.DbName);

                //execute command
                using (MySqlConnection connection = new MySqlConnection(m_connection))
                {
                    connection.Open();

                    MySqlCommand command = new MySqlCommand();
                    command.Connection = connection;
                    command.CommandText = xwm.QueryString;
                    command.Prepare();
                    SetParams(command, params_);

                    var obj_ = command.ExecuteScalar();
                    // ExecuteScalar gives null when no row comes back and DBNull.Value for an SQL
                    // NULL. Both map to -1 here.
                    if (obj_ != null && obj_ != DBNull.Value)
                        return Convert.ToInt32(obj_);
                    else
                        return -1;
                }
            }
            catch (Exception ex)
            {
                sError = "ScalarInt Error on Query: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "";
                return -1;
            }
        }

        /// <summary>
        /// Same flow as ScalarInt, but an absent or NULL result and a failure both give an empty
        /// string.
        /// </summary>
        public string ScalarString(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                //try to update connection 
                SetConnectionDb(xwm.DbName);

                //execute command
                using (MySqlConnection connection = new MySqlConnection(m_connection))
                {
                    connection.Open();

                    MySqlCommand command = new MySqlCommand();
                    command.Connection = connection;
                    command.CommandText = xwm.QueryString;
                    command.Prepare();
                    SetParams(command, params_);
                    var obj_ = command.ExecuteScalar();
                    if (obj_ != null && obj_ != DBNull.Value)
                        return obj_.ToString();
                    else
                        return string.Empty;
                }
            }
            catch (Exception ex)
            {
                sError = "ScalarString Error on Query: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "";
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the auto-increment id of the inserted row when LastInsertedId is not negative,
        /// otherwise the affected-row count, and -1 when it throws.
        /// </summary>
        public int Insert(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                //try to update connection 
                SetConnectionDb(xwm.DbName);

                //insert command
                long result = 0;
                long lastId = -1;
                using (MySqlConnection connection = new MySqlConnection(m_connection))
                {
                    connection.Open();

                    MySqlCommand command = new MySqlCommand();
                    command.Connection = connection;
                    command.CommandText = xwm.QueryString;
                    command.Prepare();
                    SetParams(command, params_);
                    result = command.ExecuteNonQuery();
                    lastId = command.LastInsertedId;
                    // The long is cast to int, so an id above int.MaxValue does not come back
                    // intact.
                    return (int)(lastId < 0 ? result : lastId);
                }
            }
            catch (Exception ex)
            {
                sError = "InsertQuery Error on Query: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "";
                return -1;
            }
        }

        /// <summary>
        /// Reads an attachment file through the database server rather than the local file system,
        /// so the path must exist and be readable on the server's machine.
        /// </summary>
        public byte[] PullAttachmentQuery(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                string baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TorsaLor", "lfs", "atts");

                // The key for the hash is the file name without its extension. For "report.pdf" it
                // is "report", so every extension of one name lands in the same folder.
                string key = Path.GetFileNameWithoutExtension(xwm.QueryString);
                // The trailing separator makes the prefix test below reject a sibling folder whose
                // name only starts like the base folder.
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Path.Combine keeps an absolute QueryString as it is, and GetFullPath resolves
                // "..". Either case can leave the base folder, and the prefix check then rejects
                // it.
                string full = Path.GetFullPath(Path.Combine(UniformFileNameHash.StablePathFrom(baseDir, key), xwm.QueryString));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    sError = nameof(PullAttachmentQuery) + ": " + xwm.QueryString;
                    return null;
                }

                // Forward slashes are used in the path handed to LOAD_FILE, which the database
                // server resolves.
                full = full.Replace('\\', '/');

                // Set DB in the connection string
                SetConnectionDb(xwm.DbName);

                // Use a single connection through the adapter
                using (var da = new MySqlDataAdapter(null, m_connection)) // let us attach our own command
                {
                    // LOAD_FILE returns NULL when the server cannot find or read the file, which
                    // the DBNull check below reports through sError.
                    da.SelectCommand.CommandText = @"
Select
    LOAD_FILE(@attachmentPath) as file_data";
                    da.SelectCommand.Parameters.AddWithValue("@attachmentPath", full);

                    // Entries of params_ are added after @attachmentPath, so they can only add
                    // parameters, because the query text references only that one.
                    SetParams(da.SelectCommand, params_);

                    var dt = new DataTable();
                    da.Fill(dt); // one roundtrip; SQL + file read happen in the same session

                    if (dt.Rows.Count == 0)
                        return null;

                    if (dt.Rows[0][0] == DBNull.Value)
                    {
                        sError = nameof(PullAttachmentQuery) + ": " + full;
                        return null;
                    }

                    // The cast expects the column to arrive as a byte array.
                    return (byte[])dt.Rows[0][0];
                }
            }
            catch (Exception ex)
            {
                sError = "DtQuery Error on Query: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "";
                return null;
            }
        }

        /// <summary>
        /// Fill opens and closes the adapter's own connection. On failure the returned table has no
        /// columns, which tells it apart from an empty result set.
        /// </summary>
        public DataTable DtQuery(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                //try to update connection 
                SetConnectionDb(xwm.DbName);

                //execute command
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(null, m_connection)) // let us attach our own command
                {
                    adapter.SelectCommand.CommandText = xwm.QueryString;

                    SetParams(adapter.SelectCommand, params_);

                    DataTable dt = new DataTable();
                    adapter.Fill(dt);

                    return dt;
                }
            }
            catch (Exception ex)
            {
                sError = "DtQuery Error on Query: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "";
                return new DataTable();
            }
        }

        /// <summary>
        /// Takes a lock through the LockRecord stored procedure and returns a one-row table with
        /// the lock index and the current holder.
        /// </summary>
        public DataTable CheckOut(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                //try to update connection 
                SetConnectionDb(xwm.DbName);

                // The parameters are inlined as literals into the query text, because the
                // procedure receives the query as a string value rather than as a command.
                string qry_ = SetParams(xwm.QueryString, params_);
                MySqlCommand command = new MySqlCommand();
                using (MySqlConnection connection = new MySqlConnection(m_connection))
                {
                    connection.Open();
                    command.Connection = connection;
                    command.CommandText = "LockRecord";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@p_RecNo", xwm.LockRecNo).Direction = ParameterDirection.Input;
                    command.Parameters.AddWithValue("@p_RecId", xwm.LockRecId).Direction = ParameterDirection.Input;
                    command.Parameters.AddWithValue("@p_Query", qry_).Direction = ParameterDirection.Input;
                    command.Parameters.AddWithValue("@p_LockType", xwm.LockType).Direction = ParameterDirection.Input;
                    // The two output parameters are read back after ExecuteNonQuery. Their values
                    // are cast straight to int.
                    command.Parameters.AddWithValue("@p_LockIdx", MySqlDbType.Int32).Direction = ParameterDirection.Output;
                    command.Parameters.AddWithValue("@p_LockedBy", MySqlDbType.Int32).Direction = ParameterDirection.Output;

                    command.ExecuteNonQuery();

                    int lockIdx = (int)command.Parameters["@p_LockIdx"].Value;
                    int lockedBy = (int)command.Parameters["@p_LockedBy"].Value;

                    DataTable returnTable = new DataTable
                    {
                        Columns = { new DataColumn("LockIdx", typeof(int)), new DataColumn("LockedBy", typeof(int)) }
                    };
                    DataRow rw_ = returnTable.NewRow();
                    rw_["LockIdx"] = lockIdx;
                    rw_["LockedBy"] = lockedBy;
                    returnTable.Rows.Add(rw_);
                    return returnTable;
                }
            }
            catch (Exception ex)
            {
                sError = "CheckOut Error: " + ex.Message + "\n" + ex.StackTrace + "";
                return new DataTable();
            }
        }

        /// <summary>
        /// Passes xwm.LockRecNo as the lock index to ReleaseRecord and returns whatever rows the
        /// procedure selects. params_ is not read.
        /// </summary>
        public DataTable ReleaseLock(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                //try to update connection 
                SetConnectionDb(xwm.DbName);

                using (MySqlConnection connection = new MySqlConnection(m_connection))
                {
                    using (MySqlCommand command = new MySqlCommand("ReleaseRecord", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@LockIdx", xwm.LockRecNo);
                        // Fill opens the still-closed connection for the call and closes it
                        // afterwards.
                        using (MySqlDataAdapter dAdapter = new MySqlDataAdapter(command))
                        {
                            DataTable dt = new DataTable();
                            dAdapter.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sError = "CheckOut Error: " + ex.Message + "\n" + ex.StackTrace + "";
                return new DataTable();
            }
        }

        // the script file that RunScript writes and runs, one request at a time
        private static readonly object s_scriptLock = new object();

        /// <summary>
        /// Returns nothing. A failed write or run is visible only in sError and on the console.
        /// </summary>
        public void RunScript(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                Console.WriteLine("Running Script");
                // The script is executed through BackUpMySqlDb.BackUp.RunScriptDbSync against
                // xwm.DbName rather than through the connection string used by the other methods.
                BackUpMySqlDb.BackUp bu = new BackUpMySqlDb.BackUp(null, true);
                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "TempScript");

                Console.WriteLine("Creating Directory if not exists: " + appDataDir);
                Directory.CreateDirectory(appDataDir);
                var script = Path.Combine(appDataDir, "script.txt");

                lock (s_scriptLock)
                {
                    Console.WriteLine("Writing File: " + script);
                    File.WriteAllText(script, xwm.QueryString);
                    // A false result is turned into an exception so that it goes through the same
                    // logging path as thrown errors.
                    if (!bu.RunScriptDbSync(xwm.DbName, script))
                        throw new Exception(script + " Failed");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Running Script: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "");
                sError = "Error Running Script: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "";
            }
        }

        /// <summary>
        /// Returns true only when at least one row is affected. A statement that changes nothing,
        /// such as one matching no rows, gives false just as a failure does.
        /// </summary>
        public bool NonQuery(xwmQueryServerRequest xwm, xGenericParamDictionary params_)
        {
            try
            {
                //try to update connection 
                SetConnectionDb(xwm.DbName);

                //execute command
                using (MySqlConnection connection = new MySqlConnection(m_connection))
                {
                    connection.Open();

                    MySqlCommand command = new MySqlCommand();
                    command.Connection = connection;
                    command.CommandText = xwm.QueryString;
                    command.Prepare();

                    SetParams(command, params_);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                sError = "NonQuery Error on Query: " + xwm.QueryString + " \n" + ex.Message + "\n" + ex.StackTrace + "";
                return false;
            }
        }

        /// <summary>
        /// Binds every entry whose key starts with "@" and does not contain "_null". An empty
        /// dictionary binds nothing, and a null one throws into the caller's catch.
        /// </summary>
        private void SetParams(MySqlCommand command, xGenericParamDictionary params_)
        {
            foreach (KeyValuePair<string, object> itm_ in params_)
            {
                if (itm_.Key.StartsWith("@") && !itm_.Key.Contains("_null")) // add a parameter but not if its name contains "_null"
                    command.Parameters.AddWithValue(itm_.Key, itm_.Value);
            }
        }

        /// <summary>
        /// Text substitution: each matching key in the query is replaced by the SQL literal from
        /// GetParmValue.
        /// </summary>
        public string SetParams(string query, xGenericParamDictionary params_)
        {
            foreach (KeyValuePair<string, object> itm_ in params_.OrderByDescending(p => p.Key.Length)) // a longer name first: "@id" is a part of "@idx"
            {
                // Without the length ordering, {"@id": 5} applied first would turn "@idx" into
                // "5x".
                if (itm_.Key.StartsWith("@") && !itm_.Key.Contains("_null") && query.Contains(itm_.Key)) // replace a parameter but not if its name contains "_null"
                    query = query.Replace(itm_.Key, GetParmValue(itm_.Value));
            }
            return query;
        }

        /// <summary>
        /// Maps a value to an SQL literal. For example, true gives 1, 1.5 gives "1.5" in any
        /// culture, and the string it's gives 'it''s'.
        /// </summary>
        public string GetParmValue(object itm)
        {
            // A null value gives "null", while an empty string and any unlisted type such as float
            // or Guid give "NULL".
            if (itm == null) return "null";
            switch (itm)
            {
                case int intType:
                    return intType.ToString();
                case long _:
                case decimal _:
                case double _:
                    return Convert.ToString(itm, System.Globalization.CultureInfo.InvariantCulture);
                case bool boolType:
                    return boolType ? "1" : "0";
                case DateTime dateType:
                    return "'" + dateType.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                case string strType:
                    // Backslashes are doubled before the quotes are doubled, so a\b becomes
                    // 'a\\b'.
                    return string.IsNullOrEmpty(strType) ? "NULL" : "'" + strType.Replace("\\", "\\\\").Replace("'", "''") + "'";
                default:
                    return "NULL";
            }
        }

        /// <summary>
        /// Set only by a failing method and never cleared by a successful one, so it can hold the
        /// message from an earlier call on the same instance.
        /// </summary>
        public string sError { get; set; }
    }

    /// <summary>
    /// Provides a uniform hash for any set of file names
    /// </summary>
    public class UniformFileNameHash
    {
        /// <summary>
        /// Returns a stable "first-byte / second-byte" path for any original key.
        /// Uses the same 32-bit seed and multiplier as .NET's internal hashing logic,
        /// but avoids randomization entirely.
        /// </summary>
        public static string StablePathFrom(string baseDir, string name)
        {
            // Each of these masks+shifts pulls out one byte:
            int hash = GetDeterministicHashCode(name);
            // Example: for a hash of 0x12345678, bits 8-15 give 0x56.
            byte firstByte = (byte)((hash >> 8) & 0xFF);  //  bits 8-15
            byte secondByte = (byte)((hash >> 24) & 0xFF);  //  bits 24-31

            // then format as two-hex-digit folders:
            string f1 = firstByte.ToString("x2");
            // For the same hash, bits 24-31 give 0x12, so the result is baseDir/56/12. Masking
            // with 0xFF keeps each byte in 00-ff even when the hash is negative.
            string f2 = secondByte.ToString("x2");


            // Equal names always map to the same two folders, which lets PullAttachmentQuery find
            // a file again from its name alone.
            return Path.Combine(baseDir, f1, f2);
        }

        /// <summary>
        /// Unlike string.GetHashCode, this gives the same value in every process run, so folder
        /// paths stay stable across restarts.
        /// </summary>
        private static int GetDeterministicHashCode(string str)
        {
            // Both running hashes start from the same seed. An empty string skips the loop and
            // returns a fixed value.
            int hash1 = (5381 << 16) + 5381;
            int hash2 = hash1;

            // Characters are taken in pairs: even positions feed hash1 and odd positions feed
            // hash2.
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                // For an odd length, the last character has no partner, so the loop stops after
                // adding it to hash1.
                if (i == str.Length - 1) break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }

            // The two halves are combined with a multiplier so that swapping the even and odd
            // characters changes the result.
            return hash1 + (hash2 * 0x5D588B65);
        }
    }
}
