/*
 * Finds catalog row IDs and updates Patch rows for a backup set, using either an Access database
 * through OLE DB or the SQL Server RBBACKUP database through GetData_SQL and UpdateRecordstoSQLDB.
 * It also reads the Patch rows of the current set from the temporary database. The lookup and
 * update methods double single quotes in their text inputs before placing them into SQL strings.
 * When a failure happens inside their try blocks, they return 0, false or an empty table instead
 * of throwing. When strNpLog is "DB" or "DB-Trans", each method restarts the shared swTransDB
 * stopwatch on entry, then stops it and logs the elapsed time on every exit; "True" or "Trans"
 * turns on logging of queries and inputs instead. UpdatePatch_SQL depends on GetCatalogID_SQL for
 * the catalog ID it writes into the Patch row.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Threading;
using System.Security.Cryptography;
using System.Linq;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        #region SQL Methods

        /// <summary>
        /// Rewrites the Patch row for one file of a set in the SQL Server RBBACKUP database. Once
        /// that row has changed, it removes superseded patch files from the bit-backup temp folder.
        /// It returns true only when UpdateRecordstoSQLDB reports at least one affected row. Zero
        /// affected rows or any exception give false, and in both of those cases no file is
        /// deleted.
        /// </summary>
        private bool UpdatePatch_SQL(int intSetNameID, string sFileName, string sExtension, string BasePatchName, string LastBaseName, int PatchCount, int PatchStatus, string sFilePathforBitBackup)
        {
            try
            {
                // strNpLog holds one value at a time, so a run logs either these begin/end timings
                // or the detailed query lines, never both from the same method.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    WriteLogFile("Calling UpdatePatch_SQL() => Begin.");
                    swTransDB.Restart();
                }
                long ID = 0;
                string sOldPatchName = "";
                // The catalog ID is fetched before the update because it is written into the row
                // when LastBaseName is given. GetCatalogID_SQL returns 0 when no catalog row
                // matches or the lookup fails, so CatalogID would then be set to 0.
                ID = GetCatalogID_SQL(intSetNameID, sFileName, sExtension);
                // The first patch (PatchCount 1) has no earlier patch, so the old-name lookup is
                // skipped and sOldPatchName stays empty, which later suppresses the first file
                // delete.
                if (PatchCount != 1)
                {
                    sOldPatchName = GetPatchName_SQL(SetID, sFilePathforBitBackup, sExtension, ID);
                }
                // Modified Sql Injection Changes 21-April
                sFileName = sFileName.Replace("'", "''");
                string sSQL = "";
                // With no LastBaseName, only PatchCount changes and CatalogID and BasePatchName
                // keep their values; otherwise all three columns are set. Both forms match rows by
                // set ID and file name. The N prefix sends the name as a Unicode literal; for
                // example, the name it's.doc goes out as N'it''s.doc'.
                if (String.IsNullOrEmpty(LastBaseName))
                {
                    sSQL = "Update [Patch] Set PatchCount = " + PatchCount + " Where [SetNameID] = " + intSetNameID + " and FileName = N'" + sFileName + "'";
                }
                else
                {
                    sSQL = "Update [Patch] Set CatalogID = " + ID + ", BasePatchName = N'" + BasePatchName.Replace("'", "''") + "', PatchCount = " + PatchCount + " Where [SetNameID] = " + intSetNameID + " and FileName = N'" + sFileName + "'";
                }
                // Files are deleted only inside this branch, after the row update reports a
                // change, so no patch file is removed while the row is still unchanged.
                if (UpdateRecordstoSQLDB(sSQL, "RBBACKUP", SQLServerName, SQLUserName, SQLPassword) > 0)
                {
                    // The earlier patch, whose name was read before the row changed, is deleted
                    // from the temp folder.
                    if (!string.IsNullOrEmpty(sOldPatchName))
                    {
                        DelFileAndFolder(AppendBS(ST_BITBACKUP_TEMPPATH) + sOldPatchName);
                    }
                    if (!string.IsNullOrEmpty(LastBaseName))
                    {
                        // Added to delete the old patch while doing incremental backup
                        DelFileAndFolder(AppendBS(ST_BITBACKUP_TEMPPATH) + LastBaseName);
                    }

                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("UpdatePatch_SQL() => swTransDB : " + StrTiming);
                        WriteLogFile("UpdatePatch_SQL() => End.");
                        WriteLogFile(" ");
                    }
                    return true;
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdatePatch_SQL() => swTransDB : " + StrTiming);
                    WriteLogFile("UpdatePatch_SQL() => End.");
                    WriteLogFile(" ");
                }
                return false;
            }
            catch (Exception ex)
            {
                // The message is lowered before matching, so the three phrases are found whatever
                // their case. Only these three errors are copied into sTrans_DBError and written
                // to the session info; any other exception is only logged.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }

                WriteLogFile("Excp(UpdatePatch_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdatePatch_SQL() => swTransDB : " + StrTiming);
                    WriteLogFile("UpdatePatch_SQL() => End.");
                    WriteLogFile(" ");
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the catalog ID of a store name and extension from the active database
        /// </summary>
        private long GetCatalogID_Split(int intSetNameID, string sFileName, string sExtension)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_Split() => Begin.");
                swTransDB.Restart();
            }
            // ID starts at 0, and 0 is what every path returns when no row is read.
            long ID = 0;
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_Split().", 0, 1);
                WriteLogFile("GetCatalogID_Split(). --> SetnameID : " + intSetNameID.ToString(), 3, 1);
                WriteLogFile("GetCatalogID_Split(). --> StoreName : " + sFileName, 3, 1);
                WriteLogFile("GetCatalogID_Split(). --> SubfolderExtension  : " + sExtension, 3, 1);
            }
            // Both inputs are null-checked, so a null name or extension is concatenated as an
            // empty string, producing Storename = '' or Extension = '' in the query rather than an
            // exception.
            if (sFileName != null)
            {
                sFileName = sFileName.Replace("'", "''");
            }
            if (sExtension != null)
            {
                sExtension = sExtension.Replace("'", "''");
            }
            DataTable objData = new DataTable();
            string sSQL = "";
            try
            {
                // This lookup matches the Storename column, unlike the non-Split lookups, which
                // match FileName. A DBType of 0 queries the Access file at MDBPath and MDBName,
                // using bracketed names and a plain literal. Any other value queries SQL Server
                // RBBACKUP with an N-prefixed Unicode literal for the name.
                if (DBType == 0)
                {
                    sSQL = "Select [ID] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and Storename = '" + sFileName + "' and Extension = '" + sExtension + "'";
                    objData = GetData_MDB(MDBPath, MDBName, sSQL, "Catalog");
                }
                else
                {
                    sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID.ToString() + " and Storename = N'" + sFileName + "' and Extension = '" + sExtension + "'";
                    objData = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_Split(). --> sSQL : " + sSQL, 0, 1);
                }

                if (objData != null && objData.Rows.Count > 0)
                {
                    // Only the first row is read, so extra matching catalog rows are ignored. The
                    // value is converted through its string form; a DBNull ID becomes an empty
                    // string, which Convert.ToInt64 rejects, and the catch then returns 0.
                    ID = Convert.ToInt64(objData.Rows[0]["ID"].ToString());
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_Split(). --> CatID : " + ID.ToString(), 3, 1);
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_Split() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_Split() => End.");
                    WriteLogFile(" ");
                }
                // Callers get 0 both when no row matches and when the query fails, so the return
                // value alone does not distinguish the two cases.
                return ID;
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(GetCatalogID_Split()). Ex -- " + ex.Message, 0, 1);
                WriteLogFile("GetCatalogID_Split(). --> DBType : " + DBType, 0, 1);
                WriteLogFile("GetCatalogID_Split(). --> Query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_Split() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_Split() => End.");
                    WriteLogFile(" ");
                }
                return ID;
            }
        }
        /// <summary>
        /// Runs the same Storename lookup as the Access branch of GetCatalogID_Split, but against a
        /// connection string supplied by the caller, and opens and closes its own connection.
        /// sFileName must not be null: it is escaped before the try block, so a null name throws
        /// straight to the caller. A null extension is allowed.
        /// </summary>
        private long GetCatalogID_MDB_Split(string sConnString, int intSetNameID, string sFileName, string sExtension)
        {
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB_Split() => Begin.");
                swTransDB.Restart();
            }
            DataTable objData = new DataTable();
            long ID = 0;
            sFileName = sFileName.Replace("'", "''");
            if (sExtension != null)
            {
                sExtension = sExtension.Replace("'", "''");
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB_Split().", 0, 1);
                WriteLogFile("Connection String " + sConnString);
                WriteLogFile("SetNameID ." + intSetNameID.ToString(), 0, 1);
                WriteLogFile("FileName ." + sFileName, 0, 1);
                WriteLogFile("Extension ." + sExtension, 0, 1);
            }
            string sSQL = "";
            try
            {
                using (OleDbConnection objDBConn = new OleDbConnection(sConnString))
                {
                    sSQL = "Select [ID] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and Storename = '" + sFileName + "' and Extension = '" + sExtension + "'";
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("GetCatalogID_MDB_Split() --> sConnString : " + sConnString, 0, 1);
                        WriteLogFile("GetCatalogID_MDB_Split() --> query : " + sSQL, 0, 1);
                    }

                    objDBConn.Open();
                    OleDbDataAdapter ad = new OleDbDataAdapter(sSQL, objDBConn);

                    // The inner try makes sure a failed fill still reaches the cleanup in finally.
                    // Its catch leaves ID at 0, and the method then returns normally through the
                    // timing code below.
                    try
                    {

                        ad.Fill(objData);
                        if (objData != null && objData.Rows.Count > 0)
                        {
                            ID = Convert.ToInt64(objData.Rows[0]["ID"].ToString());
                        }
                        else
                        {
                            // An empty result is logged with its row count of 0, so a missing
                            // catalog row leaves a trace in the log.
                            WriteLogFile("GetCatalogID_MDB_Split() : " + objData.Rows.Count.ToString(), 0, 1);
                        }
                    }
                    catch (Exception e)
                    {
                        if (e.Message.ToString().ToLower().Contains("system resource exceeded") || e.Message.ToString().ToLower().Contains("unspecified error") || e.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = e.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
                        WriteLogFile("Excp(GetCatalogID_MDB_Split(adapter)). Err.. -- " + e.Message.ToString(), 0, 1);

                    }
                    finally
                    {
                        // Cleanup runs in this order: adapter, then connection, then the table. ID
                        // has already been copied out by this point, so disposing objData does not
                        // change the value returned.
                        ad.Dispose();
                        objDBConn.Close();
                        objDBConn.Dispose();
                        try { objData.Dispose(); }
                        catch (Exception ex)
                        {
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                        }
                    }
                }

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_MDB_Split() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_MDB_Split() => End.");
                    WriteLogFile(" ");
                }
                return ID;
            }

            catch (Exception ex)
            {
                // This outer catch covers failures before the fill, such as a bad connection
                // string or an Open that throws. Each of those returns 0.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetCatalogID_MDB_Split()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogID_MDB_Split() --> sConnString : " + sConnString, 0, 1);
                WriteLogFile("GetCatalogID_MDB_Split() --> query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_MDB_Split() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_MDB_Split() => End.");
                    WriteLogFile(" ");
                }
                return ID;
            }
        }
        /// <summary>
        /// A SQL Server-only Storename lookup against RBBACKUP, the same query as the non-zero
        /// DBType branch of GetCatalogID_Split. The file name is not null-checked here: the Replace
        /// before the try throws on null and the exception reaches the caller.
        /// </summary>
        private long GetCatalogID_SQL_Split(int intSetNameID, string sFileName, string sExtension)
        {
            long ID = 0;
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL_Split() => Begin.");
                swTransDB.Restart();
            }
            sFileName = sFileName.Replace("'", "''");
            if (sExtension != null)
            {
                sExtension = sExtension.Replace("'", "''");
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL_Split().", 0, 1);
            }

            string sSQL = "";
            try
            {
                sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID.ToString() + " and Storename = N'" + sFileName + "' and Extension = '" + sExtension + "'";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_SQL_Split(). --> query : " + sSQL, 0, 1);
                }

                DataTable objData = new DataTable();
                objData = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                if (objData != null && objData.Rows.Count > 0)
                {
                    // ID stays 0 when the table is null or empty.
                    ID = Convert.ToInt64(objData.Rows[0]["ID"].ToString());
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL_Split() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_SQL_Split() => End.");
                    WriteLogFile(" ");
                }

                return ID;
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetCatalogID_SQL_Split()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogID_SQL_Split(). --> query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL_Split() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_SQL_Split() => End.");
                    WriteLogFile(" ");
                }
                return ID;
            }
        }
        /// <summary>
        /// Finds a catalog ID by FileName in an Access database and retries around two kinds of
        /// contention. A "placed in a state by user" error, from either the open or the fill,
        /// closes the connection and starts over with a new one. A "currently locked" error during
        /// the fill retries the fill on the same open connection. Each kind has its own counter,
        /// count and countexceed, and neither is reset between attempts. So each kind is capped at
        /// MDB_RETRY_COUNT retries across the whole call, and every retry first sleeps for
        /// MDB_DELAY.
        /// </summary>
        private long GetCatalogID_MDB(string sConnString, int intSetNameID, string sFileName, string sExtension)
        {
            DataSet ds = new DataSet();
            long ID = 0;
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB() => Begin.");
                swTransDB.Restart();
            }
            sFileName = sFileName.Replace("'", "''");
            if (sExtension != null)
            {
                sExtension = sExtension.Replace("'", "''");
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_MDB().", 0, 1);
            }
            string sSQL = "";
            int count = 0;
            int countexceed = 0;
            // The outer loop ends only through a return: both success and exhausted retries return
            // ID. Only a connection-level retry uses continue to go around again.
            while (true)
            {
                // Set by the inner catch to ask the outer loop for a fresh connection. It is
                // checked only after the using block has disposed the current connection.
                bool retryConnection = false;
                try
                {
                    using (OleDbConnection objDBConn = new OleDbConnection(sConnString))
                    {
                        // The query also selects [PatchName], but only the first column, [ID], is
                        // read below.
                        sSQL = "Select [ID], [PatchName] from [Catalog] Where [SetNameID] = " + intSetNameID.ToString() + " and FileName = '" + sFileName + "' and Extension = '" + sExtension + "'";
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("GetCatalogID_MDB() --> sConnString : " + sConnString, 0, 1);
                            WriteLogFile("GetCatalogID_MDB() --> query : " + sSQL, 0, 1);
                        }

                        objDBConn.Open();
                        // retryFill is cleared at the top of each pass, so the fill repeats only
                        // when the catch sets it again after a lock error.
                        bool retryFill = true;
                        while (retryFill)
                        {
                            retryFill = false;
                            OleDbCommand cmdSelect = null;
                            OleDbDataAdapter da = null;
                            try
                            {
                                cmdSelect = new OleDbCommand(sSQL, objDBConn);
                                cmdSelect.CommandTimeout = intCommandTimeOut;
                                da = new OleDbDataAdapter(cmdSelect);

                                da.Fill(ds, "[Catalog]");
                                // The ID is taken from the first column of the first row of the
                                // first table in ds.
                                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                {
                                    ID = Convert.ToInt64(ds.Tables[0].Rows[0].ItemArray[0].ToString());
                                }
                            }
                            catch (Exception err1)
                            {
                                if (err1.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                                {
                                    // Example: if MDB_RETRY_COUNT were 3, the first three such
                                    // errors would each sleep and request a reconnect. The fourth
                                    // would be logged, and the method would return the current ID,
                                    // normally 0.
                                    if (count < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        count++;
                                        retryConnection = true;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + err1.Message.ToString(), 0, 1);
                                    }

                                }
                                else if (err1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    // The lock retry keeps the connection open and reruns only the
                                    // command and adapter, so it does not pay the cost of
                                    // reopening the database file.
                                    if (countexceed < MDB_RETRY_COUNT)
                                    {
                                        Thread.Sleep(MDB_DELAY);
                                        countexceed++;
                                        retryFill = true;
                                    }
                                    else
                                    {
                                        WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + err1.Message.ToString(), 0, 1);
                                    }
                                }
                                else if (err1.Message.ToString().ToLower().Contains("system resource exceeded") || err1.Message.ToString().ToLower().Contains("unspecified error") || err1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = err1.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }

                                // The adapter error is logged only when no retry is pending, so an
                                // attempt that will be retried adds no error line.
                                if (!retryConnection && !retryFill)
                                {
                                    WriteLogFile("Excp(GetCatalogID_MDB(adapter)). Err.. -- " + err1.Message.ToString(), 0, 1);
                                }
                            }
                            finally
                            {
                                cmdSelect.Dispose();
                                da.Dispose();
                                // The connection stays open while a fill retry is pending because
                                // the next pass reuses it. Otherwise it is closed here and the
                                // inner loop ends.
                                if (!retryFill)
                                {
                                    objDBConn.Close();
                                    objDBConn.Dispose();
                                }

                                try { ds.Dispose(); }
                                catch (Exception ex)
                                {
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                }
                            }
                        }
                    }
                    // Reached after the using block has disposed the connection, so the next outer
                    // pass opens a new one and runs the same query again.
                    if (retryConnection)
                    {
                        continue;
                    }
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetCatalogID_MDB() => swTransDB : " + StrTiming);
                        WriteLogFile("GetCatalogID_MDB() => End.");
                        WriteLogFile(" ");
                    }
                    return ID;
                }

                catch (Exception ex)
                {
                    // This catch handles failures outside the fill, such as Open. Its
                    // state-by-user case shares count with the inner catch, so retries from both
                    // places add up toward the same MDB_RETRY_COUNT limit.
                    if (ex.Message.ToString().ToLower().Contains("the database has been placed in a state by user"))
                    {
                        if (count < MDB_RETRY_COUNT)
                        {
                            Thread.Sleep(MDB_DELAY);
                            count++;
                            continue;
                        }
                        else
                        {
                            WriteLogFile("Excp(GetCatalogID_MDB(DB)).. Ex -- " + ex.Message.ToString(), 0, 1);
                        }

                    }

                    else if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                    {
                        sTrans_DBError = ex.Message.ToString();
                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                    }

                    // Any other error, and a state error whose retries are used up, falls through
                    // to here, is logged with its connection string and query, and returns the ID
                    // read so far.
                    WriteLogFile("Excp(GetCatalogID_MDB()). Ex -- " + ex.Message.ToString(), 0, 1);
                    WriteLogFile("GetCatalogID_MDB() --> sConnString : " + sConnString, 0, 1);
                    WriteLogFile("GetCatalogID_MDB() --> query : " + sSQL, 0, 1);
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("GetCatalogID_MDB() => swTransDB : " + StrTiming);
                        WriteLogFile("GetCatalogID_MDB() => End.");
                        WriteLogFile(" ");
                    }
                    return ID;
                }
            }
        }

        /// <summary>
        /// The SQL Server counterpart of GetCatalogID_MDB. It matches FileName against RBBACKUP and
        /// reads the first column of the first row. It returns 0 when nothing matches or the query
        /// throws, and it has no retry loop. A null file name throws before the try and reaches the
        /// caller. UpdatePatch_SQL uses this value as the CatalogID it writes.
        /// </summary>
        private long GetCatalogID_SQL(int intSetNameID, string sFileName, string sExtension)
        {
            long ID = 0;
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL() => Begin.");
                swTransDB.Restart();
            }
            sFileName = sFileName.Replace("'", "''");
            if (sExtension != null)
            {
                sExtension = sExtension.Replace("'", "''");
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling GetCatalogID_SQL().", 0, 1);
            }

            string sSQL = "";
            try
            {
                sSQL = "Select ID from Catalog Where SetNameID = " + intSetNameID.ToString() + " and FileName = N'" + sFileName + "' and Extension = '" + sExtension + "'";
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("GetCatalogID_SQL(). --> query : " + sSQL, 0, 1);
                }
                DataTable objData = new DataTable();
                objData = GetData_SQL(sSQL, SQLServerName, SQLUserName, SQLPassword, "RBBACKUP", "Catalog");
                if (objData != null && objData.Rows.Count > 0)
                {
                    // Like the Split lookups, a DBNull or non-numeric value fails this conversion,
                    // and the catch below returns 0.
                    ID = Convert.ToInt64(objData.Rows[0].ItemArray[0].ToString());
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_SQL() => End.");
                    WriteLogFile(" ");
                }
                return ID;
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(GetCatalogID_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("GetCatalogID_SQL(). --> query : " + sSQL, 0, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("GetCatalogID_SQL() => swTransDB : " + StrTiming);
                    WriteLogFile("GetCatalogID_SQL() => End.");
                    WriteLogFile(" ");
                }
                return ID;
            }
        }
        #endregion

        #region ST_GetPatchDetails On Trans DB
        /// <summary>
        /// used to get the Patch Information
        /// </summary>
        /// <param name="BatchDBPath"> Path of Tran Struct Database</param>
        /// <param name="BatchDBName"> Tran Struct Database Name</param>
        public DataTable ST_GetPatchDetails(string BatchDBPath, string BatchDBName)
        {
            // Reads the Patch rows of the set in SetID from the temporary database that holds
            // transfer structures. It also prepares and records the connection string for that
            // database.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling ST_GetPatchDetails() => Begin.");
                swTransDB.Restart();
            }
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling ST_GetPatchDetails().", 0, 1);
            }
            DataTable objData = new DataTable();
            string sSQL = "";
            string strConnString = "";
            try
            {
                // For a SQL temp database, the connection string uses Windows integrated security
                // unless both SQLUserName and SQLPassword are set; in that case SQL authentication
                // replaces it. Conn_Timeout is appended unchanged in either form, and the result
                // is stored in ActiveSQLTempDBConnString.
                if (IsSQLTempDatabase)
                {
                    strConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;
                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                    {
                        strConnString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                    }

                    ActiveSQLTempDBConnString = strConnString;
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL, 0, 1);
                        // The password is masked with **** before the connection string is logged.
                        // The empty-password check comes first because string.Replace throws when
                        // asked to replace an empty string.
                        WriteLogFile("ST_GetPatchDetails(). --> ActiveSQLTempDBConnString : " + (string.IsNullOrEmpty(SQLPassword) ? ActiveSQLTempDBConnString : ActiveSQLTempDBConnString.Replace(SQLPassword, "****")), 0, 1);
                    }
                }
                else
                {
                    strConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL, 0, 1);
                        WriteLogFile("ST_GetPatchDetails(). --> BatchDBPath : " + BatchDBPath.ToString(), 0, 1);
                        WriteLogFile("ST_GetPatchDetails(). --> BatchDBName : " + BatchDBName.ToString(), 0, 1);
                    }
                }
                // The set comes from the SetID field, not from the arguments, so SetID must be
                // assigned before this call. BatchDBPath and BatchDBName only choose which Access
                // file is read.
                sSQL = "SELECT * FROM [Patch] WHERE SetNameID = " + SetID;
                if (IsSQLTempDatabase)
                {
                    return objData;
                }
                else
                {
                    objData = GetData_MDB(BatchDBPath, BatchDBName, sSQL, "Patch");
                }
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ST_GetPatchDetails() => swTransDB : " + StrTiming);
                    WriteLogFile("ST_GetPatchDetails() => End.");
                    WriteLogFile(" ");
                }
                // If the query throws before its result is assigned, objData is still the empty
                // table created above. The catch returns that table, so callers get an empty
                // DataTable rather than an exception.
                return objData;
            }
            catch (Exception ex)
            {
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(ST_GetTransDetails()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("ST_GetPatchDetails(). --> sSQL : " + sSQL, 3, 1);
                WriteLogFile("ST_GetPatchDetails(). --> BatchDBPath : " + BatchDBPath.ToString(), 3, 1);
                WriteLogFile("ST_GetPatchDetails(). --> BatchDBName : " + BatchDBName.ToString(), 3, 1);
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string StrTiming = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("ST_GetPatchDetails() => swTransDB : " + StrTiming);
                    WriteLogFile("ST_GetPatchDetails() => End.");
                    WriteLogFile(" ");
                }
                return objData;
            }
        }
        #endregion
    }
}
