/*
 * Sends one batch of queued backup files from a temporary catalog database to the remote server
 * over the connection opened by ConnectHSFTP. StartTransfer builds connection strings for the
 * temporary database (SQL Server or a Jet MDB) and for the transfer catalog, connects, and loads
 * up to a queue limit of rows into objDTtransfer. It then walks each row and uploads either one
 * prepared file or the split parts listed for it in a Split table. After an upload it can check
 * the size on the server, retry once, update counters and row status, write catalog and patch
 * records, and clear temporary data. BackupProgressStatus is read throughout for cancel and pause
 * requests, and the result is left in ST_TransferStatus.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        #region TRANSFER
        /// <summary>
        /// Takes no arguments and returns nothing. It reads class fields (paths, SQL settings,
        /// DBType, IsSQLTempDatabase and the ST_ flags) and writes its results back to fields:
        /// objDTtransfer rows, ST_TransferStatus, ST_FileID, sTransferProgress and the transfer
        /// counters. ST_TransferStatus becomes Completed when the try body runs to its end and
        /// Error when an exception reaches the outer catch. A failed upload is handled inside that
        /// row and the loop moves on. A failed reconnect or a cancel request breaks out of the row
        /// loop.
        /// </summary>
        private void StartTransfer()
        {
			// These values are copied into the working fields at the start of every call, so
			// changes made between batches apply to the next batch.
			strVersion = Version; // Added(BACKUPMAIL)
			// lngLogSize is taken from ST_LogSize on each call, just like the version above.
			lngLogSize = ST_LogSize;

            // The log path changes only when a folder is configured. With a null or empty
            // ST_LOGFolder, strLog keeps its earlier value. For example, a folder of C:\Logs gives
            // C:\Logs\Transfer.log.
            if (ST_LOGFolder != null && ST_LOGFolder != "")
            {
                strLog = ST_LOGFolder + "\\Transfer.log";
            }

			// The backup log path is also refreshed on every call, before any logging below runs.
			strBackupLog = BackupLogPath;
			// The per-row locals are declared once at method scope and reused by every row. A row
			// that does not reassign one (for example, when a try block below fails) sees the
			// value left by the previous row or the initial default.
			string sBBOrigName = "";
			long lngBBCatID = 0;
			// Starts at 100 and is replaced only by a positive FTPQueueLimit. It caps how many
			// queue rows ST_GetTransDetails returns for this batch.
			int lngQueueLimit = 100;
			string sStoreName = "";
			string sSourcePath = "";
			string sorgFilePath = "";
			// Holds the row's ProcessStage text. The value "5" later turns on the last-attempt
			// handling through blnMaxRetry.
			string sProcessStage = "";
			string sSubFolder = "";
			int lngID = 0;
			long lngOrigSize = 0;
			long lngPrepSize = 0;
			// A non-zero LPathID makes the code load the real original path from the catalog
			// database and, after a final failure, delete that long-path record.
			long lngLPathID = 0;
			string sFilePathforBitBackup = "";
			string strExtension = "";
			// True only when the row's stage is "5". The failure paths record exceptions, count
			// the file as not transferred and delete server copies only when this flag is set.
			bool blnMaxRetry = false;
            // Set per row from the Plugin column. A plugin row never gets its archive bit reset
            // after a successful upload.
            bool blnIsPlugin = false;
            // Holds the Plugin column text. The value "Exchange Server" turns off the BitBackup
            // patch bookkeeping after a successful upload.
            string sPluginType = "";

			// strNpLog set to "True" or "Trans" turns on verbose tracing. The numbered checkpoints
			// such as 1.1, 2.1 and 3.1 mark how far the method got before a failure.
			if (strNpLog == "True" || strNpLog == "Trans")
				WriteLogFile("Calling StartTransfer().", 0, 1);

			// Variables Added for BitBackup

			string BasePatchName="";
			// These BitBackup values are filled from the queue row only when the temporary
			// database is SQL Server. The SQL catalog branches then use them directly instead of
			// searching objDTpatch.
			int PatchCount = 0;
			int PatchStatus = 0;
			string LastBaseName = "";

            // Declared outside the try so the outer catch can log the connection string with the
            // password masked.
            string zTempConnString = string.Empty; // Conn String of Temp DB
            // Also read by the outer catch. It is passed to every catalog write: exceptions,
            // primary catalog inserts, long-path lookups and patch records.
            string zConnString = string.Empty; // Conn String of Trans DB

            // Reused for each split row. It is set to null in that row's finally block and loaded
            // again from the Split table by the next split row.
            System.Data.DataTable dtSplit = new System.Data.DataTable();

            // Keys the Split table queries and deletes. It is set from the queue row's ID in SQL
            // temp mode and from CatID in MDB mode.
            long lngCatID = 0;

            // For example, an FTPQueueLimit of 0 keeps the batch at 100 rows, while 250 raises it
            // to 250.
            if (FTPQueueLimit > 0)
            {
                lngQueueLimit = FTPQueueLimit;
            }

            // Any exception that escapes the per-row handling lands in the outer catch, which logs
            // it and sets ST_TransferStatus to Error.
            try
            {
                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("StartTransfer(). --> 1.1", 0, 1);

                // Conn String of Temp DB
                if (IsSQLTempDatabase)
                {
                    // The default SQL Server temp connection uses integrated Windows security.
                    // Conn_Timeout is appended as it stands.
                    zTempConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=" + SqlTempDatabaseName + Conn_Timeout;

                    // Switches to a SQL login only when both the user name and the password are
                    // non-empty. With only one of them set, integrated security stays in use.
                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                    {
                        zTempConnString = "Server=" + SQLServerName + ";database=" + SqlTempDatabaseName + ";uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                    }

                    // Kept in ActiveSQLTempDBConnString so the Split table queries further down
                    // read the same SQL temp database.
                    ActiveSQLTempDBConnString = zTempConnString;
                }
                else
                {
                    // The Jet temp database is located by joining the folder, passed through
                    // AppendBS, with the temp database file name.
                    zTempConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(SR_TempDBLocation) + SR_TempDBName + "; Mode=16";
                }

                // Conn String of Trans DB
                if (DBType == 0)
                {
                    // A DBType of 0 keeps the transfer catalog in an MDB file. Every other DBType
                    // value takes the SQL Server branch below.
                    zConnString = "Provider=Microsoft.Jet.Oledb.4.0; Data Source=" + AppendBS(MDBPath) + MDBName + "; Mode=16";
                }
                else
                {
                    // The SQL Server catalog always uses the fixed database named in this string.
                    // As above, it switches to a SQL login only when both credentials are present.
                    zConnString = "Server=" + SQLServerName + ";Integrated security=SSPI;database=RBBACKUP" + Conn_Timeout;

                    if (!string.IsNullOrEmpty(SQLUserName) && !string.IsNullOrEmpty(SQLPassword))
                    {
                        zConnString = "Server=" + SQLServerName + ";database=RBBACKUP;uid=" + SQLUserName + ";pwd=" + SQLPassword + ";Trusted_Connection=False" + Conn_Timeout;
                    }
                }

                if (IsSQLTempDatabase)
                {
					// In SQL temp mode the cancel paths pass SQLBTempConnString to
					// UpdateDBTemp_SQL. It is given the catalog connection string here. MDB temp
					// mode uses ST_DBTempConnString instead.
					SQLBTempConnString = zConnString;
                }

                // Check for Backup Cancel Request
                if (BackupProgressStatus == "Cancel")
                {
                    // A cancel seen before connecting only updates the temp data and marks the
                    // status Completed. Execution still goes on to connect and load the queue, and
                    // the row loop then meets the same cancel on its first row.
                    if (IsSQLTempDatabase)
                    {
                        if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                        {
                            ST_TransferStatus = "Completed";
                        }
                    }
                    else if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                    {
                        ST_TransferStatus = "Completed";
                    }
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("StartTransfer(). --> 1.2", 0, 1);

                // The first connect decides whether a batch is loaded at all. ConnectHSFTP is
                // called again before every row so a dropped link is caught per file.
                if (ConnectHSFTP())
                {
                    // Session info is exchanged only when no login record id is known yet.
                    // sLoginRcdID must not be null, because Trim on null throws into the outer
                    // catch.
                    if (string.IsNullOrEmpty(sLoginRcdID.Trim()))
                    {
                        string sRCDID = "";
                        // The INIFile object is created before the upload and download, and it
                        // reads the downloaded copy at the same path afterwards.
                        INIFile ini = new INIFile(AppendBS(MDBPath) + "%session$info.ini");
                        // The && short-circuits, so the download is tried only after the upload
                        // succeeds. The RcdID is read only if both steps succeed.
                        if ((SendSessionInfo(AppendBS(MDBPath) + "%session$info.ini",
                                    "%session$info.ini") && DownloadSessionInfo("%session$info.ini", AppendBS(MDBPath) + "%session$info.ini")))
                        {
                            sRCDID = ini.IniReadValue("Session", "RcdID");
                            // An empty RcdID leaves ST_LoginRcdID unchanged, so the next batch
                            // tries the exchange again.
                            if (!string.IsNullOrEmpty(sRCDID))
                            {
                                ST_LoginRcdID = sRCDID;
                                WriteLogFile("RCDProcess(). --> RCDID : " + sRCDID, 3, 1);
                                // The id that was read is written back to the same Session key of
                                // the local ini file.
                                ini.IniWriteValue("Session", "RcdID", sRCDID);
                            }
                        }
                    }


                    if (IsSQLTempDatabase)
                    {
                        // In SQL temp mode the location and name arguments are empty strings, and
                        // ST_GetTransDetails uses the SQL temp database.
                        objDTtransfer = ST_GetTransDetails(lngQueueLimit, "", "");
                    }
                    else if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName))
                    {
                        objDTtransfer = ST_GetTransDetails(lngQueueLimit, SR_TempDBLocation, SR_TempDBName);
                    }
                }
                else
                {
                    // When the connection fails, a pending cancel is finished the same way as
                    // above. Any other state is reported as Disconnected.
                    if (BackupProgressStatus == "Cancel")
                    {
                        if (IsSQLTempDatabase)
                        {
                            if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                            {
                                ST_TransferStatus = "Completed";
                            }
                        }
                        else if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                        {
                            ST_TransferStatus = "Completed";
                        }
                    }
                    else
                    {
                        ST_TransferStatus = "Disconnected";
                    }
                    // With objDTtransfer set to null the row processing is skipped. The Dispose
                    // call near the end then throws into its own empty catch.
                    objDTtransfer = null;
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("StartTransfer(). --> 1.3", 0, 1);

                // Everything up to checkpoint 2.3 runs only when the queue returned at least one
                // row.
                if ((objDTtransfer != null && objDTtransfer.Rows.Count > 0))
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("StartTransfer(). --> 2.1", 0, 1);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        // This is a trace-only pass over the batch. It builds each row's path from
                        // SR_TemPath and StoreName alone and logs the row's fields and whether
                        // that path exists. The main loop below assigns every local again.
                        for (int i = 0; i < objDTtransfer.Rows.Count; i++)
                        {
                            sSourcePath = AppendBS(SR_TemPath) + objDTtransfer.Rows[i]["StoreName"].ToString();
                            lngID = (Convert.ToInt32(objDTtransfer.Rows[i]["ID"].ToString()));
                            lngOrigSize = (Convert.ToInt64(objDTtransfer.Rows[i]["OrigSize"].ToString()));
                            lngPrepSize = (Convert.ToInt64(objDTtransfer.Rows[i]["PrepSize"].ToString()));
                            sorgFilePath = objDTtransfer.Rows[i]["Filename"].ToString();

                            // An empty BBOrigName is stored as an empty string. Only rows without
                            // it get their archive bit reset after a successful upload.
                            if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBOrigName"].ToString()))
                            {
                                sBBOrigName = "";
                            }
                            else
                            {
                                sBBOrigName = objDTtransfer.Rows[i]["BBOrigName"].ToString();
                            }

                            // An empty BBCatID becomes 0. A positive BBCatID later makes a
                            // successful row take Status 3 instead of 2.
                            if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBCatID"].ToString()))
                            {
                                lngBBCatID = 0;
                            }
                            else
                            {
                                lngBBCatID = (Convert.ToInt64(objDTtransfer.Rows[i]["BBCatID"].ToString()));
                            }

                            sProcessStage = objDTtransfer.Rows[i]["ProcessStage"].ToString();
                            lngLPathID = (Convert.ToInt64(objDTtransfer.Rows[i]["LPathID"].ToString()));
                            sFilePathforBitBackup = objDTtransfer.Rows[i]["Filename"].ToString();
                            strExtension = objDTtransfer.Rows[i]["Extension"].ToString();

                            WriteLogFile("StartTransfer(). --> sProcessStage : " + sProcessStage, 0, 1);
                            WriteLogFile("StartTransfer(). --> objDTtransfer.Rows.Count : " + objDTtransfer.Rows.Count, 0, 1);

                            WriteLogFile("StartTransfer(). --> sSourcePath : " + sSourcePath + " (FileID : " + lngID.ToString() + ")", 0, 1);

                            WriteLogFile("StartTransfer(). --> sorgFilePath : " + sorgFilePath + " - (Orig Size : " + lngOrigSize.ToString() + ") - (Prep Size : " + lngPrepSize.ToString() + ")", 0, 1);

                            if (System.IO.File.Exists(sSourcePath))
                                WriteLogFile("StartTransfer(). --> File Exists : TRUE", 0, 1);
                            else
                                WriteLogFile("StartTransfer(). --> File Exists : FALSE", 0, 1);
                        }
                    }
                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("StartTransfer(). --> 2.2", 0, 1);

                    if (IsSQLTempDatabase)
                    {
                        // The patch table is loaded once per batch. The BitBackup bookkeeping
                        // searches it by FileName after each successful upload.
                        objDTpatch = ST_GetPatchDetails("", "");
                    }
                    else if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName))
                    {
                        objDTpatch = ST_GetPatchDetails(SR_TempDBLocation, SR_TempDBName);
                    }

                    // The main pass over the queue. Each row is uploaded whole or in split parts,
                    // and its ProcessStage and Status columns are updated in objDTtransfer for
                    // later use by the catalog insert helpers.
                    for (int i = 0; i < objDTtransfer.Rows.Count; i++)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                            WriteLogFile("StartTransfer(). --> 3.1", 0, 1);

                        // IsFileTransferred is a shared field. It is cleared per row so a success
                        // flag cannot carry over into the next row's catalog and cleanup steps.
                        IsFileTransferred = false;
                        WriteLogFile("StartTransfer(). --> BackupProgressStatus : " + BackupProgressStatus, 3, 1);
                        // A cancel between rows finishes the temp data update, sets the status to
                        // Completed, and leaves the loop with objDTtransfer set to null.
                        if (BackupProgressStatus == "Cancel")
                        {
                            i = 0;
                            objDTtransfer = null;

                            if (IsSQLTempDatabase)
                            {
                                if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                {
                                    ST_TransferStatus = "Completed";
                                }
                            }
                            else if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                            {
                                ST_TransferStatus = "Completed";
                            }
                            break;
                        }
                        else if (BackupProgressStatus == "Pause")
                        {
                            // Lowering i makes the for loop's increment land on the same row
                            // again. The row is examined repeatedly, with no sleep, until
                            // BackupProgressStatus changes.
                            i -= 1;
                        }
                        else
                        {
                            if (strNpLog == "True" || strNpLog == "Trans")
                                WriteLogFile("StartTransfer(). --> 4.1", 0, 1);

                            // If reconnecting fails, the batch stops. A pending cancel still
                            // updates the temp data and reports Completed; otherwise the status is
                            // Disconnected.
                            if (!ConnectHSFTP())
                            {
                                if (BackupProgressStatus == "Cancel")
                                {
                                    if (IsSQLTempDatabase)
                                    {
                                        UpdateDBTemp_SQL(SQLBTempConnString, true);
                                    }
                                    else
                                    {
                                        UpdateDBTemp_MDB(ST_DBTempConnString, true);
                                    }
                                    ST_TransferStatus = "Completed";
                                }
                                else
                                {
                                    ST_TransferStatus = "Disconnected";
                                }
                                break;
                            }

                            // Slashes are removed from the stored sub folder before it is used in
                            // local and remote paths. For example, "/abc/" becomes "abc" and "a/b"
                            // becomes "ab".
                            sSubFolder = objDTtransfer.Rows[i]["SubFolder"].ToString();
                            sSubFolder = sSubFolder.Replace("/", "");
                            sStoreName = objDTtransfer.Rows[i]["StoreName"].ToString();

                            // The local prepared file is looked for at
                            // SR_TemPath\SubFolder\StoreName. StoreName is also the remote file
                            // name under sFTPDirectory and the sub folder.
                            sSourcePath = AppendBS(SR_TemPath) + AppendBS(sSubFolder) + objDTtransfer.Rows[i]["StoreName"].ToString();

                            // ID identifies the temp catalog row. OrigSize is the size of the
                            // source file, and PrepSize is the size of the prepared file that is
                            // uploaded and compared with the server copy.
                            lngID = (Convert.ToInt32(objDTtransfer.Rows[i]["ID"].ToString()));
                            lngOrigSize = (Convert.ToInt64(objDTtransfer.Rows[i]["OrigSize"].ToString()));
                            lngPrepSize = (Convert.ToInt64(objDTtransfer.Rows[i]["PrepSize"].ToString()));
                            // Filename starts as the original source path. A long-path row
                            // replaces it below with the name read from the catalog.
                            sorgFilePath = objDTtransfer.Rows[i]["Filename"].ToString();

                            if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBOrigName"].ToString()))
                            {
                                sBBOrigName = "";
                            }
                            else
                            {
                                sBBOrigName = objDTtransfer.Rows[i]["BBOrigName"].ToString();
                            }

                            if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["BBCatID"].ToString()))
                            {
                                lngBBCatID = 0;
                            }
                            else
                            {
                                lngBBCatID = (Convert.ToInt64(objDTtransfer.Rows[i]["BBCatID"].ToString()));
                            }

                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                WriteLogFile("StartTransfer() --> sBBOrigName: " + sBBOrigName, 0, 1);
                                WriteLogFile("StartTransfer() --> lngBBCatID: " + lngBBCatID, 0, 1);
                            }


                            sProcessStage = objDTtransfer.Rows[i]["ProcessStage"].ToString();
                            sFilePathforBitBackup = objDTtransfer.Rows[i]["Filename"].ToString();
                            strExtension = objDTtransfer.Rows[i]["Extension"].ToString();

                            // Each BitBackup column is read in its own try block. A missing or
                            // unconvertible column keeps the variable's earlier value, so the
                            // other columns are still read.
                            if (ST_BitBackup && IsSQLTempDatabase)
                            {
                                try { BasePatchName = objDTtransfer.Rows[i]["BasePatchName"].ToString(); }
                                catch { }

                                try { PatchCount = Convert.ToInt32(objDTtransfer.Rows[i]["PatchCount"].ToString()); }
                                catch { }

                                try { PatchStatus = Convert.ToInt32(objDTtransfer.Rows[i]["PatchStatus"].ToString()); }
                                catch { }

                                try { LastBaseName = objDTtransfer.Rows[i]["LastBaseName"].ToString(); }
                                catch { }
                            }

                            try
                            {
                                // Any non-empty Plugin value marks the row as a plugin row. A
                                // missing Plugin column throws, and the catch treats the row as
                                // not a plugin.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
                                {
                                    blnIsPlugin = false;
                                }
                                else
                                {
                                    blnIsPlugin = true;
                                }
                            }
                            catch (Exception)
                            {
                                blnIsPlugin = false;

                            }

                            try
                            {
                                // The same column is read again to keep its text. An empty value
                                // or a missing column both give an empty plugin type.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[i]["Plugin"].ToString()))
                                {
                                    sPluginType = "";
                                }
                                else
                                {
                                    sPluginType = objDTtransfer.Rows[i]["Plugin"].ToString();
                                }
                            }
                            catch (Exception)
                            {
                                sPluginType = "";
                            }

                            lngLPathID = (Convert.ToInt64(objDTtransfer.Rows[i]["LPathID"].ToString()));
                            // DBType chooses between the MDB and SQL lookups. The MDB lookup needs
                            // the catalog connection string, and the SQL one does not take it.
                            if (lngLPathID > 0) // Read Actual File Name for PATH > 256 from database
                            {
                                if (DBType == 0)
                                {
                                    sorgFilePath = ST_GetFileName_256_MDB(zConnString, lngLPathID);
                                }
                                else
                                {
                                    sorgFilePath = ST_GetFileName_256_SQL(lngLPathID);
                                }
                            }

                            // ST_OverrideNGTransfer forces every row into the last-attempt stage,
                            // so any failure in this batch is final.
                            if (ST_OverrideNGTransfer)
                            {
                                sProcessStage = "5";
                            }

                            // For example, stage "5" gives true and stage "3" gives false.
                            blnMaxRetry = (sProcessStage == "5") ? true : false;

                            // Holds the folder of the split part files, taken from the first
                            // part's SplitName. After the catalog insert it is deleted as a whole.
                            string sDestdir = string.Empty;
                            // Rows with Split true upload each part listed in the Split table.
                            // Other rows upload the single file at sSourcePath.
                            if (Convert.ToBoolean(objDTtransfer.Rows[i]["Split"]))
                            {
                                // Adds up the bytes of parts already uploaded. On a final failure
                                // it is passed to IncrementFilesNotTransferred.
                                long lngSplitTransferredSize = 0;
                                // bSplit is a field. Once set, a cancel seen at the end of a part
                                // iteration leaves the part loop.
                                bSplit = true;
                                if (strNpLog == "True" || strNpLog == "Trans")
                                    WriteLogFile("StartTransfer(). --> 4.2", 0, 1);

                                string sSplitStoreName = string.Empty;
                                long lngSplitCompSize = 0;
                                // Counts parts that were uploaded and whose Split row update was
                                // tried. The catalog records are written only when this equals the
                                // number of parts loaded.
                                long lngServerFilecount = 0;
                                // Remote names of parts already uploaded for this row. Cancel and
                                // failure paths delete each of them from the server.
                                List<string> lstSplitFilename = new List<string>();

                                string strCRUD = string.Empty;
                                try
                                {
                                    try
                                    {
                                        // The Split table is keyed by the queue row's ID in SQL
                                        // temp mode and by its CatID column in MDB mode.
                                        if (IsSQLTempDatabase)
                                        {
                                            lngCatID = Convert.ToInt64(objDTtransfer.Rows[i]["ID"]);
                                        }
                                        else
                                        {
                                            lngCatID = Convert.ToInt64(objDTtransfer.Rows[i]["CatID"]);
                                        }

                                        // Parts whose Split status is already 3 are skipped. A
                                        // successful part is set to 3 further down, so a later
                                        // pass over the same row uploads only the rest.
                                        strCRUD = "SELECT * from [Split] Where [status] <> '3' AND [CatID]= " + lngCatID;
                                        if (IsSQLTempDatabase)
                                        {
                                            dtSplit = GetData_TempSQL(ActiveSQLTempDBConnString, strCRUD, "Split");
                                        }
                                        else
                                        {
                                            dtSplit = GetData_MDB(SR_TempDBLocation, SR_TempDBName, strCRUD, "Split");
                                        }

                                        if (strNpLog == "True" || strNpLog == "Trans")
                                        {
                                            WriteLogFile("Transfer Split Data : CatID " + lngCatID, 3, 1);
                                            WriteLogFile("Transfer Split Data : QUERY " + strCRUD, 3, 1);
                                            WriteLogFile("Transfer Split Data : SR_TempDBLocation  " + SR_TempDBLocation, 3, 1);
                                            WriteLogFile("Transfer Split Data : SR_TempDBName  " + SR_TempDBName, 3, 1);
                                        }

                                        // With no Split rows nothing is uploaded for this row, and
                                        // control goes to the finally block.
                                        if (dtSplit != null && dtSplit.Rows.Count > 0)
                                        {

                                            sDestdir = dtSplit.Rows[0]["SplitName"].ToString();
                                            if (!string.IsNullOrEmpty(sDestdir))
                                            {
                                                // Keeps everything before the last backslash. For
                                                // example, C:\tmp\x\part1 gives C:\tmp\x. A name
                                                // without a backslash makes LastIndexOf return -1,
                                                // so Substring throws and the catch below logs it.
                                                sDestdir = sDestdir.Substring(0, sDestdir.LastIndexOf("\\"));
                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                    WriteLogFile("[splittemp] " + sDestdir, 0, 1);
                                            }

                                            // Each pass handles one part: check for cancel,
                                            // upload, optionally verify and retry, then update
                                            // counters and the Split row.
                                            for (int J = 0; J < dtSplit.Rows.Count; J++)
                                            {
                                                //AddedforCancel
                                                if (BackupProgressStatus == "Cancel")
                                                {
                                                    // A cancel before a part finishes the temp data
                                                    // update. Only if that update succeeds are the parts
                                                    // already sent deleted from the server and the
                                                    // status set to Completed.
                                                    WriteLogFile("Split Cancel Backup..", 3, 1);
                                                    i = 0;
                                                    objDTtransfer = null;

                                                    if (IsSQLTempDatabase)
                                                    {
                                                        if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                        {
                                                            foreach (string strfilename in lstSplitFilename)
                                                            {
                                                                try
                                                                {
                                                                    WriteLogFile("Split Cancel Backup.." + strfilename, 3, 1);
                                                                    // The delete goes through the current connection if
                                                                    // it is up, or through a new one. Any failure to
                                                                    // delete one part is logged and the next part is
                                                                    // still tried.
                                                                    if (ftpClnt.Connected)
                                                                    {
                                                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                        WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strfilename, 3, 1);
                                                                    }
                                                                    else if (ConnectHSFTP())
                                                                    {
                                                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                }
                                                            }
                                                            ST_TransferStatus = "Completed";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                        {
                                                            foreach (string strfilename in lstSplitFilename)
                                                            {
                                                                try
                                                                {
                                                                    WriteLogFile("Split Cancel Backup.." + strfilename, 3, 1);
                                                                    if (ftpClnt.Connected)
                                                                    {
                                                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                        WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strfilename, 3, 1);
                                                                    }
                                                                    else if (ConnectHSFTP())
                                                                    {
                                                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                }
                                                            }
                                                            ST_TransferStatus = "Completed";
                                                        }
                                                    }
                                                    break;
                                                }
                                                string sSPName;
                                                //695-EncryptPath Fix
                                                sSPName = AppendBS(SR_TemPath) + AppendBS(sSubFolder) + dtSplit.Rows[J]["Storename"].ToString();

                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                {
                                                    WriteLogFile("Transfer Split Data : [SplitID] " + dtSplit.Rows[J]["SplitID"].ToString(), 3, 1);
                                                    WriteLogFile("Transfer Split Data : [CatID] " + dtSplit.Rows[J]["CatID"].ToString(), 3, 1);
                                                    WriteLogFile("Transfer Split Data : [StoreName] " + dtSplit.Rows[J]["Storename"].ToString(), 3, 1);
                                                    WriteLogFile("Transfer Split Data : [SplitName] " + dtSplit.Rows[J]["SplitName"].ToString(), 3, 1);
                                                    WriteLogFile("Transfer Split Data : [SplitSize] " + dtSplit.Rows[J]["SplitSize"].ToString(), 3, 1);
                                                    WriteLogFile("Transfer Split Data : [CreatedDate] " + dtSplit.Rows[J]["CreatedDate"].ToString(), 3, 1);
                                                    WriteLogFile("Transfer Split Data : [CreatedDate] " + AppendBS(SR_TemPath) + AppendBS(sSubFolder) + dtSplit.Rows[J]["Storename"].ToString(), 3, 1);
                                                }
                                                // A part that exists locally is uploaded. A missing
                                                // part goes to the else branch far below, which
                                                // records the row as failed.
                                                if (System.IO.File.Exists(sSPName))
                                                {
                                                    // mlngFileRetryCNT is cleared before every part's
                                                    // upload.
                                                    mlngFileRetryCNT = 0; // added 794 (Retry)

                                                    //CultureSupport1.0
                                                    ini_Culture = new INIFile(sCulturePath);
                                                    // English text is used when no culture file path is
                                                    // set or the culture is "English US". Otherwise the
                                                    // label is read from the culture ini with
                                                    // "Transferring" as its default. The size shown is
                                                    // the whole file's original size, not the part's.
                                                    if (ini_Culture == null || string.IsNullOrEmpty(sCulturePath))
                                                    {
                                                        sTransferProgress = "Transferring (" + FileSize(lngOrigSize) + ")";
                                                    }
                                                    else if (sCulture != "English US")
                                                    {
                                                        sTransferProgress = ini_Culture.IniReadValue("frmRBBackupprogress", "sTransferProgress2", "Transferring") + " (" + FileSize(lngOrigSize) + ")";
                                                    }
                                                    else
                                                    {
                                                        sTransferProgress = "Transferring (" + FileSize(lngOrigSize) + ")";
                                                    }

                                                    try
                                                    {
                                                        // Any BCTransfer.ini in the catalog folder is
                                                        // removed before each upload, and errors from the
                                                        // delete are ignored.
                                                        System.IO.File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                                    }
                                                    catch { }

                                                    System.IO.FileInfo fi = new System.IO.FileInfo(sSPName);
                                                    // The expected size is the part's length on disk. It
                                                    // falls back to the stored SplitSize only if the
                                                    // file has gone since the existence check above.
                                                    lngSplitCompSize = (fi.Exists) ? fi.Length : (Convert.ToInt64(dtSplit.Rows[J]["SplitSize"]));

                                                    // FileTransfer gets the local part, the sub folder,
                                                    // the remote part name, the original path, the
                                                    // expected size, the last-attempt flag and the
                                                    // original size. Its boolean result picks the
                                                    // success or failure branch.
                                                    if (FileTransfer(sSPName, sSubFolder, dtSplit.Rows[J]["Storename"].ToString(),
                                                                    sorgFilePath, lngSplitCompSize, blnMaxRetry, lngOrigSize))
                                                    {
                                                        if (strNpLog == "True" || strNpLog == "Trans")
                                                        {
                                                            WriteLogFile("Counters [J+1] " + (J + 1), 3, 1);
                                                            WriteLogFile("Counters [J+1] " + dtSplit.Rows.Count, 3, 1);
                                                        }
                                                        // For example, after parts of 100 and 50 bytes this
                                                        // total is 150, which a later final failure reports
                                                        // as not transferred.
                                                        lngSplitTransferredSize += lngSplitCompSize;
                                                        lstSplitFilename.Add(dtSplit.Rows[J]["Storename"].ToString());

                                                        if (strNpLog == "True" || strNpLog == "Trans")
                                                            WriteLogFile("Start Transfer SplitModule File Transferred Sucessfully..." + sSPName, 3, 1);
                                                        //AddedforCancel
                                                        if (BackupProgressStatus == "Cancel")
                                                        {
                                                            // A cancel right after a part uploads rolls back the
                                                            // same way as before a part, including the part just
                                                            // sent, because it has already been added to the
                                                            // list.
                                                            WriteLogFile("Split Cancel Backup..", 3, 1);
                                                            i = 0;
                                                            objDTtransfer = null;

                                                            if (IsSQLTempDatabase)
                                                            {
                                                                if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                                {
                                                                    foreach (string strfilename in lstSplitFilename)
                                                                    {
                                                                        try
                                                                        {
                                                                            WriteLogFile("Split Cancel Backup.." + strfilename, 3, 1);
                                                                            if (ftpClnt.Connected)
                                                                            {
                                                                                ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                                WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strfilename, 3, 1);
                                                                            }
                                                                            else if (ConnectHSFTP())
                                                                            {
                                                                                ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                        }
                                                                    }
                                                                    ST_TransferStatus = "Completed";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                                {
                                                                    foreach (string strfilename in lstSplitFilename)
                                                                    {
                                                                        try
                                                                        {
                                                                            WriteLogFile("Split Cancel Backup.." + strfilename, 3, 1);
                                                                            if (ftpClnt.Connected)
                                                                            {
                                                                                ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                                WriteLogFile("Split Cancel Backup.. Deleting File from Server" + strfilename, 3, 1);
                                                                            }
                                                                            else if (ConnectHSFTP())
                                                                            {
                                                                                ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                        }
                                                                    }
                                                                    ST_TransferStatus = "Completed";
                                                                }

                                                            }

                                                            break;
                                                        }
                                                        // Sleeps one second at a time until
                                                        // BackupProgressStatus changes from Pause.
                                                        if (BackupProgressStatus == "Pause")
                                                        {
                                                            while (BackupProgressStatus == "Pause") System.Threading.Thread.Sleep(1000);
                                                        }
                                                        // With server checks on, the remote size must equal
                                                        // the local part size. Otherwise the part is retried
                                                        // once.
                                                        if (ST_VerifyFileinServer)
                                                        {
                                                            sSplitStoreName = dtSplit.Rows[J]["Storename"].ToString();
                                                            // VerifyServer is asked for the size of the remote
                                                            // part file, and that size is compared with
                                                            // lngSplitCompSize.
                                                            long lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sSplitStoreName, 0);

                                                            if (lngFileSize != lngSplitCompSize)
                                                            {
                                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                                {
                                                                    WriteLogFile("Start Transfer SplitModule File Size [lngFileSize] ..." + lngFileSize, 3, 1);
                                                                    WriteLogFile("Start Transfer SplitModule File Size [lngSplitCompSize] ..." + lngSplitCompSize, 3, 1);
                                                                }

                                                                // Only a remote copy larger than expected is deleted
                                                                // before the retry. A smaller copy is left in place
                                                                // for FileTransfer to handle.
                                                                if (lngFileSize > lngSplitCompSize)
                                                                {
                                                                    try
                                                                    {
                                                                        if (ftpClnt.Connected)
                                                                        {
                                                                            ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sSplitStoreName);
                                                                        }
                                                                        else if (ConnectHSFTP())
                                                                        {
                                                                            ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sSplitStoreName);
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                    }
                                                                }

                                                                WriteLogFile("StartTransfer(). --> Retry filetransfer...", 3, 1);

                                                                // This is a single retry. A second size mismatch or
                                                                // a failed upload ends in the failure handling
                                                                // below.
                                                                if (FileTransfer(sSPName, sSubFolder, dtSplit.Rows[J]["Storename"].ToString(), sorgFilePath, lngSplitCompSize, blnMaxRetry, lngOrigSize))
                                                                {
                                                                    lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sSplitStoreName, 0);
                                                                    if ((lngFileSize != lngSplitCompSize))
                                                                    {
                                                                        // Failure after the retry. The temp catalog entry is
                                                                        // cleared, with the cat id passed, and all Split
                                                                        // rows for this file are deleted.
                                                                        IsFileTransferred = false;
                                                                        ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, true, lngCatID);

                                                                        //Deleting all Splits temp data, when complete split file is not transfering
                                                                        try
                                                                        {
                                                                            // Deleting the Split rows means a later pass finds
                                                                            // no parts for this file. The empty catch ignores
                                                                            // any error from this delete.
                                                                            strCRUD = "Delete from [Split] Where [CatID]=" + lngCatID;
                                                                            if (Docrudoperation(zTempConnString, strCRUD))
                                                                            {
                                                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                                                {
                                                                                    WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
                                                                                    WriteLogFile("Transfer [Split] query " + strCRUD, 3, 1);
                                                                                    WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);//StringCultureSupport

                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception) { }

                                                                        // Only a last attempt counts the file as not
                                                                        // transferred, deletes every uploaded part from the
                                                                        // server, marks the row ProcessStage 3 / Status 1,
                                                                        // and writes an integrity exception.
                                                                        if (blnMaxRetry)
                                                                        {
                                                                            WriteLogFile("File is not transferred. FileName : " + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 0, 1);
                                                                            WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 0, 0);

                                                                            foreach (string strfilename in lstSplitFilename)
                                                                            {
                                                                                try
                                                                                {
                                                                                    if (ftpClnt.Connected)
                                                                                    {
                                                                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                                    }
                                                                                    else if (ConnectHSFTP())
                                                                                    {
                                                                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                                    }
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                                }
                                                                            }

                                                                            // Only the bytes of parts that actually uploaded are
                                                                            // counted as not transferred.
                                                                            IncrementFilesNotTransferred(lngSplitTransferredSize);

                                                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                                            objDTtransfer.Rows[i]["Status"] = 1;


                                                                            WriteLogFile("StartTransfer(). --> State : 2", 3, 1);
                                                                            WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize, 3, 1);
                                                                            WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngPrepSize, 3, 1);

                                                                            // Error code 504 is written to the catalog on
                                                                            // integrity failures. The MDB or SQL writer is
                                                                            // chosen by DBType.
                                                                            if (DBType == 0)
                                                                            {
                                                                                WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                            }
                                                                            else
                                                                            {
                                                                                WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                            }
                                                                            // Leaves the part loop. The remaining parts of this
                                                                            // file are not tried.
                                                                            break;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // The retried part matched, so it takes the same
                                                                        // success steps as a part that matched on the first
                                                                        // check.
                                                                        IsFileTransferred = true;
                                                                        try
                                                                        {
                                                                            // Once uploaded, the local part is deleted. Its
                                                                            // result is logged only when the delete reports
                                                                            // success, and exceptions are ignored.
                                                                            if (Delimon.Win32.IO.File.Delete(sSPName))
                                                                                WriteLogFile("Split File Deleted from Cache" + sSPName, 3, 1);
                                                                        }
                                                                        catch (Exception) { }

                                                                        // The whole file is counted once, when its last part
                                                                        // succeeds. For example, with three parts, parts 1
                                                                        // and 2 only add their bytes to FTPBytesTransferred
                                                                        // and part 3 calls IncrementFilesTransferred. A
                                                                        // single part matches both conditions and is counted
                                                                        // once.
                                                                        if (dtSplit.Rows.Count == 1)
                                                                        {
                                                                            IncrementFilesTransferred(lngOrigSize, lngPrepSize);
                                                                        }
                                                                        else if ((J + 1) == dtSplit.Rows.Count)
                                                                        {
                                                                            IncrementFilesTransferred(lngOrigSize, lngPrepSize);
                                                                        }
                                                                        else
                                                                        {
                                                                            FTPBytesTransferred = FTPBytesTransferred + lngSplitCompSize;
                                                                        }


                                                                        // The queue row is marked after every successful
                                                                        // part, so it shows stage 4 as soon as any part
                                                                        // succeeds.
                                                                        objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                                        if (lngBBCatID > 0)
                                                                            objDTtransfer.Rows[i]["Status"] = 3;
                                                                        else
                                                                            objDTtransfer.Rows[i]["Status"] = 2;

                                                                        // The cloud file ids are copied from the shared
                                                                        // fields as they stand after this upload.
                                                                        objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                                        objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

                                                                        // The success messages give the stored name and both
                                                                        // sizes. lngFileSize is the size the server
                                                                        // reported.
                                                                        WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 3, 1);
                                                                        WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 3, 1);
                                                                        WriteLogFile("STORED SIZE: " + sorgFilePath + " - (Comp.Size: " + lngPrepSize + " Bytes)", 2, 1);
                                                                        WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 1, 1);
                                                                        WriteLogFile("Trans.Size : " + lngFileSize, 3, 1);

                                                                        WriteLogFile("File Transferred - [F.ID] = " + lngID + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // The retry upload itself failed. This takes the
                                                                    // same cleanup as a size mismatch.
                                                                    IsFileTransferred = false;
                                                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, true, lngCatID);

                                                                    //Deleting all Splits temp data, when complete split file is not transfering
                                                                    try
                                                                    {
                                                                        strCRUD = "Delete from [Split] Where [CatID]=" + lngCatID;
                                                                        if (Docrudoperation(zTempConnString, strCRUD))
                                                                            if (strNpLog == "True" || strNpLog == "Trans")
                                                                            {
                                                                                WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
                                                                                WriteLogFile("Transfer [Split] query " + strCRUD, 3, 1);
                                                                                WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);//StringCultureSupport
                                                                            }
                                                                    }
                                                                    catch (Exception) { }

                                                                    if (blnMaxRetry)
                                                                    {
                                                                        WriteLogFile("StartTransfer(). --> State : 1", 3, 1);
                                                                        WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize, 3, 1);
                                                                        WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngPrepSize, 3, 1);

                                                                        IncrementFilesNotTransferred(lngSplitTransferredSize);

                                                                        WriteLogFile("File is not transferred. FileName : " + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 0, 1);
                                                                        WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 0, 0);

                                                                        foreach (string strfilename in lstSplitFilename)
                                                                        {
                                                                            try
                                                                            {
                                                                                if (ftpClnt.Connected)
                                                                                {
                                                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                                }
                                                                                else if (ConnectHSFTP())
                                                                                {
                                                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                                }
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                            }
                                                                        }

                                                                        objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                                        objDTtransfer.Rows[i]["Status"] = 1;

                                                                        if (DBType == 0)
                                                                        {
                                                                            WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                        }
                                                                        else
                                                                        {
                                                                            WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                                        }
                                                                    }
                                                                    // This break is outside the last-attempt check, so
                                                                    // any failed retry upload stops the part loop,
                                                                    // whether or not it was the last attempt.
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // The first size check matched, so no retry is
                                                                // needed.
                                                                IsFileTransferred = true;
                                                                try
                                                                {
                                                                    if (Delimon.Win32.IO.File.Delete(sSPName))
                                                                        WriteLogFile("Split File Deleted from Cache" + sSPName, 3, 1);
                                                                }
                                                                catch (Exception) { }

                                                                if (dtSplit.Rows.Count == 1)
                                                                {
                                                                    IncrementFilesTransferred(lngOrigSize, lngPrepSize);
                                                                }
                                                                else if ((J + 1) == dtSplit.Rows.Count)
                                                                {
                                                                    IncrementFilesTransferred(lngOrigSize, lngPrepSize);
                                                                }
                                                                else
                                                                {
                                                                    FTPBytesTransferred = FTPBytesTransferred + lngSplitCompSize;
                                                                }

                                                                objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                                if (lngBBCatID > 0)
                                                                    objDTtransfer.Rows[i]["Status"] = 3;
                                                                else
                                                                    objDTtransfer.Rows[i]["Status"] = 2;

                                                                objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                                objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

                                                                WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 3, 1);
                                                                WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 3, 1);
                                                                WriteLogFile("STORED SIZE: " + sorgFilePath + " - (Comp.Size: " + lngPrepSize + " Bytes)", 2, 0);
                                                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 1, 0);
                                                                WriteLogFile("Trans.Size : " + lngFileSize, 3, 1);

                                                                WriteLogFile("File Transferred - [F.ID] = " + lngID + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // With server checks off, a successful FileTransfer
                                                            // result is taken as success for the part.
                                                            IsFileTransferred = true;
                                                            try
                                                            {
                                                                if (Delimon.Win32.IO.File.Delete(sSPName))
                                                                    WriteLogFile("Split File Deleted from Cache" + sSPName, 3, 1);
                                                            }
                                                            catch (Exception) { }

                                                            if (dtSplit.Rows.Count == 1)
                                                            {
                                                                IncrementFilesTransferred(lngOrigSize, lngPrepSize);
                                                            }
                                                            else if ((J + 1) == dtSplit.Rows.Count)
                                                            {
                                                                IncrementFilesTransferred(lngOrigSize, lngPrepSize);
                                                            }
                                                            else
                                                            {
                                                                FTPBytesTransferred = FTPBytesTransferred + lngSplitCompSize;
                                                            }

                                                            objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                            if (lngBBCatID > 0)
                                                                objDTtransfer.Rows[i]["Status"] = 3;
                                                            else
                                                                objDTtransfer.Rows[i]["Status"] = 2;

                                                            objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                            objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

                                                            WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 3, 1);
                                                            WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 3, 1);
                                                            WriteLogFile("STORED SIZE: " + sorgFilePath + " - (Comp.Size: " + lngPrepSize + " Bytes)", 2, 0);
                                                            WriteLogFile("TRANSFERRED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 1, 0);
                                                            WriteLogFile("File Transferred - [F.ID] = " + lngID + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                        }

                                                        // A successful part has its Split row set to status
                                                        // 3 and its cloud ids stored, so later passes skip
                                                        // it. The in-memory part row gets the same ids for
                                                        // the SPLIT_DATA insert.
                                                        if (IsFileTransferred)
                                                        {
                                                            try
                                                            {
                                                                // The counter is increased before the update runs,
                                                                // so a failed update still counts the part toward
                                                                // the catalog insert.
                                                                lngServerFilecount += 1;
                                                                // Single quotes in the ids and the store name are
                                                                // doubled before they are placed in the SQL literal.
                                                                strCRUD = "UPDATE [Split] SET GoogleDriveFileID = '" + GoogleDriveFileID.Replace("'", "''") + "',OneDriveFileID='" + OneDriveFileID.Replace("'", "''") + "', [Status] = 3 WHERE [StoreName] = '" + dtSplit.Rows[J]["StoreName"].ToString().Replace("'", "''") + "'";
                                                                dtSplit.Rows[J]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                                dtSplit.Rows[J]["OneDriveFileID"] = OneDriveFileID;
                                                                Docrudoperation(zTempConnString, strCRUD);
                                                            }
                                                            catch (Exception) { }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The upload of a part failed. A cancel here only
                                                        // finishes the temp data update and leaves the loop,
                                                        // and no uploaded parts are deleted on this path.
                                                        if (BackupProgressStatus == "Cancel")
                                                        {
                                                            i = 0;
                                                            objDTtransfer = null;

                                                            if (IsSQLTempDatabase)
                                                            {
                                                                if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                                {
                                                                    ST_TransferStatus = "Completed";
                                                                }
                                                            }
                                                            else if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                                            {
                                                                ST_TransferStatus = "Completed";
                                                            }
                                                            break;
                                                        }
                                                        // A pause after a failed upload waits here, then
                                                        // continues with the failure handling.
                                                        if (BackupProgressStatus == "Pause")
                                                        {
                                                            while (BackupProgressStatus == "Pause") System.Threading.Thread.Sleep(1000);
                                                        }

                                                        IsFileTransferred = false;
                                                        // This failure path clears the temp catalog entry
                                                        // with no cat id and deletes every Split row for the
                                                        // file.
                                                        ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, false, 0);

                                                        //Deleting all Splits temp data, when complete split file is not transfering
                                                        try
                                                        {
                                                            strCRUD = "Delete from [Split] Where [CatID]=" + lngCatID;

                                                            if (Docrudoperation(zTempConnString, strCRUD))
                                                            {
                                                                if (strNpLog == "True" || strNpLog == "Trans")
                                                                {
                                                                    WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
                                                                    WriteLogFile("Transfer [Split] query " + strCRUD, 3, 1);
                                                                    WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
                                                                }
                                                            }
                                                        }
                                                        catch (Exception) { }

                                                        // Only on the last attempt is the row marked failed,
                                                        // its long-path record deleted, and a 604 exception
                                                        // written that quotes FTPFileRetry.
                                                        if (blnMaxRetry)
                                                        {
                                                            try
                                                            {
                                                                if (ftpClnt.Connected)
                                                                {
                                                                    // The name deleted here is the row's whole-file
                                                                    // store name, not a part name. The parts are deleted
                                                                    // by the loop after this block.
                                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sStoreName);
                                                                }
                                                                else if (ConnectHSFTP())
                                                                {
                                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sStoreName);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                            }
                                                            // Only the bytes of parts uploaded before this
                                                            // failure are counted as not transferred.
                                                            IncrementFilesNotTransferred(lngSplitTransferredSize);
                                                            WriteLogFile("File is not transferred. FileName : " + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 0, 1);
                                                            WriteLogFile("FILE NOT TRANSFERRED: " + sStoreName + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 0, 0);

                                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                            objDTtransfer.Rows[i]["Status"] = 1;

                                                            if (lngLPathID > 0)
                                                            {
                                                                if (DBType == 0)
                                                                {
                                                                    DeleteLongPath256_MDB(zConnString, lngLPathID);
                                                                }
                                                                else
                                                                {
                                                                    DeleteLongPath256_SQL(lngLPathID);
                                                                }
                                                            }

                                                            if (DBType == 0)
                                                            {
                                                                WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                                                "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry + " out of " + FTPFileRetry + ")", 604);
                                                            }
                                                            else
                                                            {
                                                                WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                                                "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry + " out of " + FTPFileRetry + ")", 604);
                                                            }
                                                        }

                                                        // This loop runs on every failed part upload, not
                                                        // only the last attempt, and deletes each part
                                                        // already sent.
                                                        foreach (string strfilename in lstSplitFilename)
                                                        {
                                                            try
                                                            {
                                                                if (ftpClnt.Connected)
                                                                {
                                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                }
                                                                else if (ConnectHSFTP())
                                                                {
                                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + strfilename);
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                            }
                                                        }
                                                    }

                                                    // The catalog is written only when every loaded part
                                                    // has been counted, which happens on the iteration
                                                    // of the last successful part.
                                                    if (lngServerFilecount == dtSplit.Rows.Count)
                                                    {
                                                        if (DBType == 0)
                                                        {
                                                            // The row index i tells the insert helper which
                                                            // objDTtransfer row to store. The split records
                                                            // below are written only if that insert reports
                                                            // success.
                                                            if (InsertPrimaryCatalogforServerTransfer_MDB(zConnString, i))
                                                            {
                                                                for (int k = 0; k < dtSplit.Rows.Count; k++)
                                                                {
                                                                    // One SPLIT_DATA row is written per part using
                                                                    // catID, a class field that is read here and cleared
                                                                    // right after the loop.
                                                                    strCRUD = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (" + "'" + catID + "','" + dtSplit.Rows[k]["SplitName"].ToString().Replace("'", "''") + "','" + dtSplit.Rows[k]["StoreName"].ToString().Replace("'", "''") + "','" + dtSplit.Rows[k]["SplitSize"] + "','" + dtSplit.Rows[k]["SplitType"] + "','" + dtSplit.Rows[k]["CreatedDate"] + "','" + dtSplit.Rows[k]["GoogleDriveFileID"].ToString().Replace("'", "''") + "','" + dtSplit.Rows[k]["OneDriveFileID"].ToString().Replace("'", "''") + "')";

                                                                    Docrudoperation(zConnString, strCRUD);
                                                                }

                                                                // catID is set back to 0 once all part records have
                                                                // been written.
                                                                catID = 0;
                                                                try
                                                                {
                                                                    // A plain directory delete is tried first. If it
                                                                    // reports failure, the recursive delete removes the
                                                                    // folder with its contents. Exceptions are ignored.
                                                                    if (!Delimon.Win32.IO.Directory.Delete(sDestdir))
                                                                    {
                                                                        Delimon.Win32.IO.Directory.Delete(sDestdir, true);
                                                                    }
                                                                }
                                                                catch (Exception)
                                                                {
                                                                }

                                                                // The archive bit of the original file is reset only
                                                                // for transferred rows that have a source path, are
                                                                // not plugin rows, and have no BBOrigName.
                                                                if (!string.IsNullOrEmpty(sSourcePath) && IsFileTransferred && !blnIsPlugin && string.IsNullOrEmpty(sBBOrigName))
                                                                {
                                                                    ResetArchieveBit(sorgFilePath);
                                                                }

                                                                try
                                                                {
                                                                    // The un-split prepared file, if it is still
                                                                    // present, is also removed from the temp folder. A
                                                                    // failure is logged with its path and does not stop
                                                                    // the row.
                                                                    if (System.IO.File.Exists(sSourcePath))
                                                                    {
                                                                        System.IO.File.Delete(sSourcePath);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                    WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath, 0, 1);
                                                                }
                                                                // Patch bookkeeping runs only for BitBackup and
                                                                // skips rows whose plugin type is Exchange Server.
                                                                // This MDB branch always takes its values from
                                                                // objDTpatch.
                                                                if (ST_BitBackup && (sPluginType != "Exchange Server")) // Bug 839
                                                                {
                                                                    // Added for BitBackup

                                                                    //Bug:791 ConnString Changes
                                                                    string sBasePatchName = "";
                                                                    string sLastBaseName = "";
                                                                    int sPatchCount = 0;
                                                                    int sPatchStatus = 0;

                                                                    // Finds the patch rows whose FileName equals the
                                                                    // row's original Filename, compared exactly.
                                                                    var result = from myRow in objDTpatch.AsEnumerable()
                                                                                 where myRow.Field<string>("FileName") == sFilePathforBitBackup
                                                                                 select myRow;

                                                                    // Any() guards CopyToDataTable, which throws on an
                                                                    // empty sequence. Without a match the values stay
                                                                    // empty or 0, and the update call below runs.
                                                                    if (result != null && result.Any())
                                                                    {
                                                                        DataTable dtResult = result.CopyToDataTable();
                                                                        if (dtResult != null)
                                                                        {
                                                                            if (dtResult.Rows.Count > 0)
                                                                            {
                                                                                // Convert.ToString turns a DBNull column into an
                                                                                // empty string. The first matching patch row is
                                                                                // used.
                                                                                sBasePatchName = Convert.ToString(dtResult.Rows[0]["BasePatchName"] ?? "");
                                                                                sLastBaseName = Convert.ToString(dtResult.Rows[0]["LastBaseName"] ?? "");
                                                                                sPatchCount = Convert.ToInt32(dtResult.Rows[0]["PatchCount"] ?? "0");
                                                                                sPatchStatus = Convert.ToInt32(dtResult.Rows[0]["PatchStatus"] ?? "0");
                                                                            }
                                                                        }
                                                                    }

                                                                    // A LastBaseName of "INS" in any letter case, such
                                                                    // as "ins", inserts a patch record. Any other value,
                                                                    // including empty, updates one.
                                                                    if (sLastBaseName.ToUpper() == "INS")
                                                                    {
                                                                        InsertPatch_MDB(zConnString, SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus);
                                                                    }
                                                                    else
                                                                    {
                                                                        UpdatePatch_MDB(zConnString, SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus, sFilePathforBitBackup);
                                                                    }
                                                                }

                                                                // The temp catalog entry is cleared with the
                                                                // last-attempt flag forced to true when the temp MDB
                                                                // file exists or a temp database name is set.
                                                                if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                                {
                                                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, true, false, 0); // BugPatch
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // The SQL catalog branch does the same steps. In it,
                                                            // the part records and patch calls go through the
                                                            // SQL helpers.
                                                            if (InsertPrimaryCatalogforServerTransfer_SQL(zConnString, i))
                                                            {
                                                                for (int k = 0; k < dtSplit.Rows.Count; k++)
                                                                {
                                                                    // The N prefix makes SQL Server read the names and
                                                                    // ids as Unicode literals. The MDB insert above has
                                                                    // no prefix.
                                                                    strCRUD = "INSERT INTO [SPLIT_DATA] (CatID,SplitName,StoreName,SplitSize,SplitType,CreatedDate,GoogleDriveFileID,OneDriveFileID) VALUES (" + "'" + catID + "',N'" + dtSplit.Rows[k]["SplitName"].ToString().Replace("'", "''") + "',N'" + dtSplit.Rows[k]["StoreName"].ToString().Replace("'", "''") + "','" + dtSplit.Rows[k]["SplitSize"] + "','" + dtSplit.Rows[k]["SplitType"] + "','" + dtSplit.Rows[k]["CreatedDate"] + "',N'" + dtSplit.Rows[k]["GoogleDriveFileID"].ToString().Replace("'", "''") + "',N'" + dtSplit.Rows[k]["OneDriveFileID"].ToString().Replace("'", "''") + "')";

                                                                    Docrudoperation_SQL(zConnString, strCRUD);
                                                                }

                                                                catID = 0;
                                                                try
                                                                {
                                                                    if (!Delimon.Win32.IO.Directory.Delete(sDestdir))
                                                                    {
                                                                        Delimon.Win32.IO.Directory.Delete(sDestdir, true);
                                                                    }
                                                                }
                                                                catch (Exception)
                                                                {
                                                                }
                                                                if (!string.IsNullOrEmpty(sSourcePath) && IsFileTransferred && !blnIsPlugin && string.IsNullOrEmpty(sBBOrigName))
                                                                {
                                                                    ResetArchieveBit(sorgFilePath);
                                                                }

                                                                try
                                                                {
                                                                    if (System.IO.File.Exists(sSourcePath))
                                                                    {
                                                                        System.IO.File.Delete(sSourcePath);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                                    WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath, 0, 1);
                                                                }

                                                                if (ST_BitBackup && (sPluginType != "Exchange Server"))
                                                                {    // Added for BitBackup

                                                                    //BugFix:791 ConnStringChanges
                                                                    string sBasePatchName = "";
                                                                    string sLastBaseName = "";
                                                                    int sPatchCount = 0;
                                                                    int sPatchStatus = 0;

                                                                    // In SQL temp mode the patch values come from the
                                                                    // queue row read earlier. In MDB temp mode they come
                                                                    // from objDTpatch.
                                                                    if (IsSQLTempDatabase)
                                                                    {
                                                                        sBasePatchName = BasePatchName;
                                                                        sPatchCount = PatchCount;
                                                                        sPatchStatus = PatchStatus;
                                                                        sLastBaseName = LastBaseName;
                                                                    }
                                                                    else
                                                                    {
                                                                        var result = from myRow in objDTpatch.AsEnumerable()
                                                                                     where myRow.Field<string>("FileName") == sFilePathforBitBackup
                                                                                     select myRow;

                                                                        if (result != null && result.Any())
                                                                        {
                                                                            DataTable dtResult = result.CopyToDataTable();
                                                                            if (dtResult != null)
                                                                            {
                                                                                if (dtResult.Rows.Count > 0)
                                                                                {
                                                                                    sBasePatchName = Convert.ToString(dtResult.Rows[0]["BasePatchName"] ?? "");
                                                                                    sLastBaseName = Convert.ToString(dtResult.Rows[0]["LastBaseName"] ?? "");
                                                                                    sPatchCount = Convert.ToInt32(dtResult.Rows[0]["PatchCount"] ?? "0");
                                                                                    sPatchStatus = Convert.ToInt32(dtResult.Rows[0]["PatchStatus"] ?? "0");
                                                                                }
                                                                            }
                                                                        }
                                                                    }

                                                                    if (sLastBaseName.ToUpper() == "INS")
                                                                    {
                                                                        InsertPatch_SQL(zConnString, SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus);
                                                                    }
                                                                    else
                                                                    {
                                                                        UpdatePatch_SQL(SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus, sFilePathforBitBackup);
                                                                    }
                                                                }

                                                                // Besides clearing the temp entry, this branch also
                                                                // deletes the file's Split rows after a successful
                                                                // catalog insert.
                                                                if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                                {
                                                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, true, false, 0);

                                                                    //Deleting all Splits temp data when complete split file is not transfering
                                                                    try
                                                                    {
                                                                        strCRUD = "Delete from [Split] Where [CatID]=" + lngCatID;
                                                                        if (Docrudoperation(zTempConnString, strCRUD))
                                                                        {
                                                                            if (strNpLog == "True" || strNpLog == "Trans")
                                                                            {
                                                                                WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
                                                                                WriteLogFile("Transfer [Split] query " + strCRUD, 3, 1);
                                                                                WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception) { }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // The part file is missing from the temp folder, so
                                                    // the row is treated as failed for this pass.
                                                    WriteLogFile("StartTransfer(). --> DBType = " + DBType, 3, 1);
                                                    bool blnCheckFileExist = false;
                                                    if (DBType == 0)
                                                    {
                                                        // The MDB check looks for the original Filename,
                                                        // while the SQL check further down looks for the
                                                        // StoreName.
                                                        blnCheckFileExist = CheckFileExist_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());
                                                        // sListWarning stops the 404 warning, exception and
                                                        // not-transferred count from repeating for the same
                                                        // Filename. It is skipped entirely when the catalog
                                                        // already has the file.
                                                        if (!(sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString())) && !blnCheckFileExist)
                                                        {
                                                            WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath, 0, 0);
                                                            WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                                            "FILE NOT EXIST IN TEMP LOCATION.", 404);

                                                            IncrementFilesNotTransferred(lngOrigSize);

                                                            sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                        }
                                                    }
                                                    else
                                                    {
                                                        blnCheckFileExist = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["StoreName"].ToString(),
                                                            objDTtransfer.Rows[i]["Extension"].ToString());

                                                        if (!(sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString())) && !blnCheckFileExist)
                                                        {
                                                            WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath, 0, 0);
                                                            WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                                            "FILE NOT EXIST IN TEMP LOCATION.", 404);

                                                            IncrementFilesNotTransferred(lngOrigSize);

                                                            sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                                        }
                                                    }

                                                    // Only when the file is not in the catalog is its
                                                    // long-path record deleted and the missing path
                                                    // logged.
                                                    if (!blnCheckFileExist)
                                                    {
                                                        if (lngLPathID > 0)
                                                        {
                                                            if (DBType == 0)
                                                            {
                                                                DeleteLongPath256_MDB(zConnString, lngLPathID);
                                                            }
                                                            else
                                                            {
                                                                DeleteLongPath256_SQL(lngLPathID);
                                                            }
                                                        }

                                                        WriteLogFile("StartTransfer(). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 3, 1);
                                                        WriteLogFile("StartTransfer(). --> Org. Filename = " + sorgFilePath, 3, 1);
                                                    }

                                                    // The row is marked failed and its temp entry and
                                                    // Split rows are cleared even when the catalog
                                                    // already had the file.
                                                    IsFileTransferred = false;
                                                    objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                    objDTtransfer.Rows[i]["Status"] = 1;

                                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, false, 0);

                                                    //Deleting all Splits temp data when complete split file is not transfering
                                                    try
                                                    {
                                                        strCRUD = "Delete from [Split] Where [CatID]=" + lngCatID;
                                                        if (Docrudoperation(zTempConnString, strCRUD))
                                                        {
                                                            if (strNpLog == "True" || strNpLog == "Trans")
                                                            {
                                                                WriteLogFile("Transfer [Split] IsFileTransferred " + IsFileTransferred.ToString(), 3, 1);
                                                                WriteLogFile("Transfer [Split] query " + strCRUD, 3, 1);
                                                                WriteLogFile("Transfer [Split] Status Split temp data cleared sucessfully ", 3, 1);
                                                            }
                                                        }
                                                    }
                                                    catch (Exception) { }
                                                }

                                                // This check at the end of each part catches a
                                                // cancel raised during the part's handling. The
                                                // cancel blocks above have already done their
                                                // rollback.
                                                if (BackupProgressStatus == "Cancel" && bSplit)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception in the split handling is logged here, and
                                        // the row loop moves on to the next row.
                                        WriteLogFile("Start Transfer SplitModule " + ex.Message, 0, 1);
                                    }
                                }
                                finally
                                {
                                    // The finally block drops the part list and the Split table
                                    // after each split row, whether it succeeded, failed or threw.
                                    lstSplitFilename = null;
                                    dtSplit = null;
                                }
                                // A cancel inside the part loop sets objDTtransfer to null. This
                                // check turns that into leaving the row loop as well.
                                if (objDTtransfer == null)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // The single-file path runs only if the prepared file exists.
                                // Otherwise the missing-file handling at the end records the row
                                // as failed.
                                if (System.IO.File.Exists(sSourcePath))
                                {
                                    // ST_FileID collects the IDs handled in this batch as a
                                    // comma-separated list. For example, IDs 12 and then 15 give
                                    // "12,15".
                                    if (string.IsNullOrEmpty(ST_FileID))
                                    {
                                        ST_FileID = lngID.ToString();
                                    }
                                    else
                                    {
                                        ST_FileID = ST_FileID + "," + lngID.ToString();
                                    }

                                    // The remote directory is made only when the sub folder
                                    // differs from the previous file's. A run of rows in one
                                    // folder calls DoMakeDirectory once.
                                    if (ST_SubFolder != sSubFolder)
                                    {
                                        ST_SubFolder = sSubFolder;
                                        DoMakeDirectory(sSubFolder);
                                    }

                                    // The retry counter is cleared before this file's upload, as
                                    // it is for split parts.
                                    mlngFileRetryCNT = 0;

                                    //CultureSupport1.0
                                    ini_Culture = new INIFile(sCulturePath);
                                    if (ini_Culture == null || string.IsNullOrEmpty(sCulturePath))
                                    {
                                        sTransferProgress = "Transferring (" + FileSize(lngOrigSize) + ")";
                                    }
                                    else if (sCulture != "English US")
                                    {
                                        sTransferProgress = ini_Culture.IniReadValue("frmRBBackupprogress", "sTransferProgress2", "Transferring") + " (" + FileSize(lngOrigSize) + ")";
                                    }
                                    else
                                    {
                                        sTransferProgress = "Transferring (" + FileSize(lngOrigSize) + ")";
                                    }

                                    try
                                    {
                                        System.IO.File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                    }
                                    catch { }

                                    // The single file is uploaded under its StoreName, with
                                    // PrepSize as the expected size.
                                    if (FileTransfer(sSourcePath, sSubFolder, sStoreName, sorgFilePath, lngPrepSize, blnMaxRetry, lngOrigSize))
                                    {
                                        // A cancel right after a successful upload leaves the loop
                                        // before this file is counted or written to the catalog.
                                        if (BackupProgressStatus == "Cancel")
                                        {
                                            i = 0;
                                            objDTtransfer = null;

                                            if (IsSQLTempDatabase)
                                            {
                                                if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                {
                                                    ST_TransferStatus = "Completed";
                                                }
                                            }
                                            else if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                            {
                                                ST_TransferStatus = "Completed";
                                            }
                                            break;
                                        }
                                        else if (BackupProgressStatus == "Pause")
                                        {
                                            while (BackupProgressStatus == "Pause") System.Threading.Thread.Sleep(1000);
                                        }

                                        WriteLogFile("StartTransfer(). --> ST_VerifyFileinServer : " + ST_VerifyFileinServer, 3, 1);
                                        // With server checks on, the remote size must equal
                                        // PrepSize. Otherwise the file is retried once, with an
                                        // oversized remote copy deleted first.
                                        if (ST_VerifyFileinServer)
                                        {
                                            long lngFileSize = 0;

                                            lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sStoreName, 0);

                                            // For example, PrepSize 1000 and a server size of 1200
                                            // deletes the remote copy and retries. A server size
                                            // of 800 retries without deleting.
                                            if (lngFileSize != lngPrepSize)
                                            {
                                                if (lngFileSize > lngPrepSize)
                                                {
                                                    try
                                                    {
                                                        if (ftpClnt.Connected)
                                                        {
                                                            ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sStoreName);
                                                        }
                                                        else if (ConnectHSFTP())
                                                        {
                                                            ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sStoreName);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                    }
                                                }

                                                WriteLogFile("StartTransfer(). --> Retry filetransfer...", 3, 1);

                                                // This is the single retry, and its size is checked
                                                // again afterwards.
                                                if (FileTransfer(sSourcePath, sSubFolder, sStoreName, sorgFilePath, lngPrepSize, blnMaxRetry, lngOrigSize))
                                                {
                                                    lngFileSize = VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sStoreName, 0);
                                                    // A second mismatch clears the temp entry. Only on
                                                    // the last attempt does it count the file as not
                                                    // transferred, mark it ProcessStage 3 / Status 1,
                                                    // and write a 504 exception.
                                                    if (lngFileSize != lngPrepSize)
                                                    {
                                                        IsFileTransferred = false;
                                                        ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, false, 0);
                                                        if (blnMaxRetry)
                                                        {
                                                            IncrementFilesNotTransferred(lngOrigSize);

                                                            WriteLogFile("File is not transferred. FileName : " + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 0, 1);
                                                            WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 0, 0);

                                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                            objDTtransfer.Rows[i]["Status"] = 1;

                                                            WriteLogFile("StartTransfer(). --> State : 2", 3, 1);
                                                            WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize, 3, 1);
                                                            WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngPrepSize, 3, 1);

                                                            if (DBType == 0)
                                                            {
                                                                WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                            }
                                                            else
                                                            {
                                                                WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The retry matched. The file is counted once with
                                                        // both sizes, and the row is marked stage 4 with
                                                        // Status 3 or 2 depending on BBCatID.
                                                        IsFileTransferred = true;
                                                        IncrementFilesTransferred(lngOrigSize, lngPrepSize);

                                                        objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                        if (lngBBCatID > 0)
                                                            objDTtransfer.Rows[i]["Status"] = 3;
                                                        else
                                                            objDTtransfer.Rows[i]["Status"] = 2;

                                                        objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                        objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

                                                        WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 3, 1);
                                                        WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 3, 1);
                                                        WriteLogFile("STORED SIZE: " + sorgFilePath + " - (Comp.Size: " + lngPrepSize + " Bytes)", 2, 1);
                                                        WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 1, 1);
                                                        WriteLogFile("Trans.Size : " + lngFileSize, 3, 1);

                                                        WriteLogFile("File Transferred - [F.ID] = " + lngID + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                                    }
                                                }
                                                else
                                                {
                                                    // The retry upload failed. Unlike the final failure
                                                    // of the first upload, this path does not delete the
                                                    // server copy or the long-path record itself.
                                                    IsFileTransferred = false;
                                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, false, 0);
                                                    if (blnMaxRetry)
                                                    {
                                                        WriteLogFile("StartTransfer(). --> State : 1", 3, 1);
                                                        WriteLogFile("StartTransfer(). --> lngFileSize : " + lngFileSize, 3, 1);
                                                        WriteLogFile("StartTransfer(). --> lngTraPrepSize : " + lngPrepSize, 3, 1);

                                                        IncrementFilesNotTransferred(lngOrigSize);

                                                        WriteLogFile("File is not transferred. FileName : " + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 0, 1);
                                                        WriteLogFile("FILE INTEGRITY VERIFIED FAILED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 0, 0);

                                                        objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                                        objDTtransfer.Rows[i]["Status"] = 1;

                                                        if (DBType == 0)
                                                        {
                                                            WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                        }
                                                        else
                                                        {
                                                            WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(), "FILE INTEGRITY VERIFIED FAILED.", 504);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The first size check matched, so the file takes
                                                // the success steps without a retry.
                                                IsFileTransferred = true;
                                                IncrementFilesTransferred(lngOrigSize, lngPrepSize);

                                                objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                                if (lngBBCatID > 0)
                                                    objDTtransfer.Rows[i]["Status"] = 3;
                                                else
                                                    objDTtransfer.Rows[i]["Status"] = 2;

                                                objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                                objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

                                                WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 3, 1);
                                                WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 3, 1);
                                                WriteLogFile("STORED SIZE: " + sorgFilePath + " - (Comp.Size: " + lngPrepSize + " Bytes)", 2, 0);
                                                WriteLogFile("FILE INTEGRITY VERIFIED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 1, 0);
                                                WriteLogFile("Trans.Size : " + lngFileSize, 3, 1);
                                                WriteLogFile("File Transferred - [F.ID] = " + lngID + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                            }
                                        }
                                        else
                                        {
                                            // With server checks off, a successful FileTransfer
                                            // result is taken as success.
                                            IsFileTransferred = true;
                                            IncrementFilesTransferred(lngOrigSize, lngPrepSize);

                                            objDTtransfer.Rows[i]["ProcessStage"] = "4";
                                            if (lngBBCatID > 0)
                                                objDTtransfer.Rows[i]["Status"] = 3;
                                            else
                                                objDTtransfer.Rows[i]["Status"] = 2;

                                            objDTtransfer.Rows[i]["GoogleDriveFileID"] = GoogleDriveFileID;
                                            objDTtransfer.Rows[i]["OneDriveFileID"] = OneDriveFileID;

                                            WriteLogFile("STORED as : " + AppendBS(sSubFolder) + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 3, 1);
                                            WriteLogFile("TRANSFERRED : " + sSourcePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 3, 1);
                                            WriteLogFile("STORED SIZE: " + sorgFilePath + " - (Comp.Size: " + lngPrepSize + " Bytes)", 2, 0);
                                            WriteLogFile("TRANSFERRED: " + sorgFilePath + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 1, 0);
                                            WriteLogFile("File Transferred - [F.ID] = " + lngID + " - [FileName] = " + sorgFilePath + "[" + mlngFilesTransferred + "] - [Size] = " + lngOrigSize + " - [P.Stage] = " + sProcessStage, 3, 1);
                                        }
                                    }
                                    else
                                    {
                                        // The upload failed. A cancel here only finishes the temp
                                        // data update and leaves the loop, and a pause waits
                                        // before the failure handling goes on.
                                        if (BackupProgressStatus == "Cancel")
                                        {
                                            i = 0;
                                            objDTtransfer = null;

                                            if (IsSQLTempDatabase)
                                            {
                                                if (UpdateDBTemp_SQL(SQLBTempConnString, true))
                                                {
                                                    ST_TransferStatus = "Completed";
                                                }
                                            }
                                            else if (UpdateDBTemp_MDB(ST_DBTempConnString, true))
                                            {
                                                ST_TransferStatus = "Completed";
                                            }
                                            break;
                                        }
                                        else if (BackupProgressStatus == "Pause")
                                        {
                                            while (BackupProgressStatus == "Pause") System.Threading.Thread.Sleep(1000);
                                        }

                                        IsFileTransferred = false;
                                        ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, false, 0);
                                        // On the last attempt the partial server copy is deleted,
                                        // the file is counted as not transferred, the row is
                                        // marked failed, its long-path record is removed, and a
                                        // 604 exception is written.
                                        if (blnMaxRetry)
                                        {
                                            try
                                            {
                                                if (ftpClnt.Connected)
                                                {
                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sStoreName);
                                                }
                                                else if (ConnectHSFTP())
                                                {
                                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sStoreName);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteLogFile("Excp(StartTransfer(ftpClnt)). Ex -- " + ex.Message.ToString(), 0, 1);
                                            }
                                            IncrementFilesNotTransferred(lngOrigSize);
                                            WriteLogFile("File is not transferred. FileName : " + sStoreName + " - (Comp.Size: " + lngPrepSize + " Bytes)", 0, 1);
                                            WriteLogFile("FILE NOT TRANSFERRED: " + sStoreName + " - (Orig.Size: " + lngOrigSize.ToString() + " Bytes)", 0, 0);

                                            objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                            objDTtransfer.Rows[i]["Status"] = 1;

                                            // On this path the long-path record is deleted here,
                                            // and the check after this block can call the same
                                            // delete again for the same id.
                                            if (lngLPathID > 0)
                                            {
                                                if (DBType == 0)
                                                {
                                                    DeleteLongPath256_MDB(zConnString, lngLPathID);
                                                }
                                                else
                                                {
                                                    DeleteLongPath256_SQL(lngLPathID);
                                                }
                                            }

                                            if (DBType == 0)
                                            {
                                                WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                                "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry + " out of " + FTPFileRetry + ")", 604);
                                            }
                                            else
                                            {
                                                WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                                objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                                "FILE NOT TRANSFERRED. Maximum retry count reached (" + FTPFileRetry + " out of " + FTPFileRetry + ")", 604);
                                            }
                                        }
                                    }

                                    // Any final-attempt failure of a single file, including a
                                    // failed verification, deletes the long-path record from the
                                    // catalog.
                                    if ((lngLPathID > 0) && (!IsFileTransferred)) // Delete PATH > 256 from database
                                    {
                                        if (blnMaxRetry)
                                        {
                                            if (DBType == 0)
                                            {
                                                DeleteLongPath256_MDB(zConnString, lngLPathID);
                                            }
                                            else
                                            {
                                                DeleteLongPath256_SQL(lngLPathID);
                                            }
                                        }
                                    }

                                    // Catalog, cleanup and patch steps run only for a file that
                                    // was transferred. They match the split path's steps, without
                                    // the part records.
                                    if (IsFileTransferred)
                                    {
                                        if (DBType == 0)
                                        {
                                            // The row at index i is written to the MDB catalog.
                                            // Cleanup follows only if the insert reports success,
                                            // so a failed insert leaves the prepared file and temp
                                            // entry in place.
                                            if (InsertPrimaryCatalogforServerTransfer_MDB(zConnString, i))
                                            {
                                                // IsFileTransferred is already true inside this
                                                // block. The remaining conditions limit the archive
                                                // bit reset to non-plugin rows with a source path
                                                // and no BBOrigName.
                                                if (!string.IsNullOrEmpty(sSourcePath) && IsFileTransferred && !blnIsPlugin && string.IsNullOrEmpty(sBBOrigName))
                                                {
                                                    ResetArchieveBit(sorgFilePath);
                                                }
                                                try
                                                {
                                                    // The prepared file is removed from the temp folder.
                                                    // A failure to delete is logged with the path and
                                                    // does not stop the batch.
                                                    if (System.IO.File.Exists(sSourcePath))
                                                    {
                                                        System.IO.File.Delete(sSourcePath);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                    WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath, 0, 1);
                                                }
                                                // This MDB catalog branch always takes its patch
                                                // values from objDTpatch, whatever kind of temp
                                                // database is used.
                                                if (ST_BitBackup && (sPluginType != "Exchange Server")) //  Bug 839
                                                {
                                                    // Added for BitBackup

                                                    //BugFix:791 ConnStringChanges
                                                    string sBasePatchName = "";
                                                    string sLastBaseName = "";
                                                    int sPatchCount = 0;
                                                    int sPatchStatus = 0;

                                                    var result = from myRow in objDTpatch.AsEnumerable()
                                                                 where myRow.Field<string>("FileName") == sFilePathforBitBackup
                                                                 select myRow;

                                                    if (result != null && result.Any())
                                                    {
                                                        DataTable dtResult = result.CopyToDataTable();
                                                        if (dtResult != null)
                                                        {
                                                            if (dtResult.Rows.Count > 0)
                                                            {
                                                                sBasePatchName = Convert.ToString(dtResult.Rows[0]["BasePatchName"] ?? "");
                                                                sLastBaseName = Convert.ToString(dtResult.Rows[0]["LastBaseName"] ?? "");
                                                                sPatchCount = Convert.ToInt32(dtResult.Rows[0]["PatchCount"] ?? "0");
                                                                sPatchStatus = Convert.ToInt32(dtResult.Rows[0]["PatchStatus"] ?? "0");
                                                            }
                                                        }
                                                    }

                                                    // "INS" in any letter case inserts the patch record.
                                                    // Otherwise the existing record is updated, and the
                                                    // original path is passed twice.
                                                    if (sLastBaseName.ToUpper() == "INS")
                                                    {
                                                        InsertPatch_MDB(zConnString, SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus);
                                                    }
                                                    else
                                                    {
                                                        UpdatePatch_MDB(zConnString, SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus, sFilePathforBitBackup);
                                                    }
                                                }

                                                // The temp entry is cleared with the last-attempt
                                                // flag forced to true when the temp MDB file exists
                                                // or a temp database name is set.
                                                if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                {
                                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, true, false, 0);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The SQL catalog branch does the same steps, with the
                                            // SQL insert, patch helpers and SQL value sources.
                                            if (InsertPrimaryCatalogforServerTransfer_SQL(zConnString, i))
                                            {
                                                if (!string.IsNullOrEmpty(sSourcePath) && IsFileTransferred && !blnIsPlugin && string.IsNullOrEmpty(sBBOrigName))
                                                {
                                                    ResetArchieveBit(sorgFilePath);
                                                }
                                                try
                                                {
                                                    if (System.IO.File.Exists(sSourcePath))
                                                    {
                                                        System.IO.File.Delete(sSourcePath);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    WriteLogFile("Excp(StartTransfer(File.Exists)). Ex -- " + ex.Message.ToString(), 0, 1);
                                                    WriteLogFile("StartTransfer(). -- sSourcePath : " + sSourcePath, 0, 1);
                                                }
                                                if (ST_BitBackup && (sPluginType != "Exchange Server")) // Bug 839
                                                {
                                                    // Added for BitBackup
                                                    //Bug:791 ConnString Changes
                                                    string sBasePatchName = "";
                                                    string sLastBaseName = "";
                                                    int sPatchCount = 0;
                                                    int sPatchStatus = 0;

                                                    // In SQL temp mode the values read from the queue
                                                    // row are used. In MDB temp mode objDTpatch is
                                                    // searched as in the MDB branch.
                                                    if (IsSQLTempDatabase)
                                                    {
                                                        sBasePatchName = BasePatchName;
                                                        sPatchCount = PatchCount;
                                                        sPatchStatus = PatchStatus;
                                                        sLastBaseName = LastBaseName;
                                                    }
                                                    else
                                                    {
                                                        var result = from myRow in objDTpatch.AsEnumerable()
                                                                     where myRow.Field<string>("FileName") == sFilePathforBitBackup
                                                                     select myRow;

                                                        if (result != null && result.Any())
                                                        {
                                                            DataTable dtResult = result.CopyToDataTable();
                                                            if (dtResult != null)
                                                            {
                                                                if (dtResult.Rows.Count > 0)
                                                                {
                                                                    sBasePatchName = Convert.ToString(dtResult.Rows[0]["BasePatchName"] ?? "");
                                                                    sLastBaseName = Convert.ToString(dtResult.Rows[0]["LastBaseName"] ?? "");
                                                                    sPatchCount = Convert.ToInt32(dtResult.Rows[0]["PatchCount"] ?? "0");
                                                                    sPatchStatus = Convert.ToInt32(dtResult.Rows[0]["PatchStatus"] ?? "0");
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (sLastBaseName.ToUpper() == "INS")
                                                    {
                                                        InsertPatch_SQL(zConnString, SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus);
                                                    }
                                                    else
                                                    {
                                                        UpdatePatch_SQL(SetID, sFilePathforBitBackup, strExtension, sBasePatchName, sLastBaseName, sPatchCount, sPatchStatus, sFilePathforBitBackup);
                                                    }
                                                }

                                                if (System.IO.File.Exists(AppendBS(SR_TempDBLocation) + SR_TempDBName) || !string.IsNullOrEmpty(SR_TempDBName))
                                                {
                                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, true, false, 0);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The prepared file is missing from the temp folder. This path
                                    // decides whether to warn, based on whether the catalog
                                    // already has the file.
                                    WriteLogFile("StartTransfer(). --> DBType = " + DBType, 3, 1);

                                    bool blnCheckFileExist = false;
                                    if (DBType == 0)
                                    {
                                        // The MDB check uses the original Filename, while the SQL
                                        // check below uses StoreName. sListWarning stops a second
                                        // 404 for the same Filename in this object's lifetime.
                                        blnCheckFileExist = CheckFileExist_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Extension"].ToString());
                                        if (!(sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString())) && !blnCheckFileExist)
                                        {
                                            WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath, 0, 0);
                                            WriteException_MDB(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                            "FILE NOT EXIST IN TEMP LOCATION.", 404);

                                            IncrementFilesNotTransferred(lngOrigSize);
                                            sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                        }
                                    }
                                    else
                                    {
                                        // In SQL mode the catalog is checked by store name before
                                        // the 404 is written.
                                        blnCheckFileExist = CheckFileExist_SQL(Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["StoreName"].ToString(),
                                            objDTtransfer.Rows[i]["Extension"].ToString());

                                        if (!(sListWarning.Exists(element => element == objDTtransfer.Rows[i]["Filename"].ToString())) && !blnCheckFileExist)
                                        {
                                            WriteLogFile("WARN: FILE NOT EXIST IN TEMP LOCATION. FILENAME = " + sorgFilePath, 0, 0);
                                            WriteException_SQL(zConnString, Convert.ToInt32(objDTtransfer.Rows[i]["SetNameID"].ToString()), objDTtransfer.Rows[i]["Extension"].ToString(),
                                            objDTtransfer.Rows[i]["Filename"].ToString(), objDTtransfer.Rows[i]["Filename"].ToString(),
                                            "FILE NOT EXIST IN TEMP LOCATION.", 404);

                                            IncrementFilesNotTransferred(lngOrigSize);
                                            sListWarning.Add(objDTtransfer.Rows[i]["Filename"].ToString());
                                        }
                                    }

                                    // For a file not in the catalog, its long-path record is
                                    // deleted and the missing path is logged.
                                    if (!blnCheckFileExist)
                                    {
                                        if (lngLPathID > 0)
                                        {
                                            if (DBType == 0)
                                            {
                                                DeleteLongPath256_MDB(zConnString, lngLPathID);
                                            }
                                            else
                                            {
                                                DeleteLongPath256_SQL(lngLPathID);
                                            }
                                        }

                                        WriteLogFile("StartTransfer(). --> File not exist in temp location. Filename = " + sSourcePath + ". P.Stage (" + sProcessStage + ")", 3, 1);
                                        WriteLogFile("StartTransfer(). --> Org. Filename = " + sorgFilePath, 3, 1);
                                    }

                                    // The row is marked failed, ProcessStage 3 / Status 1, and its
                                    // temp entry is cleared, with the last-attempt flag passed as
                                    // it stands.
                                    IsFileTransferred = false;
                                    objDTtransfer.Rows[i]["ProcessStage"] = "3";
                                    objDTtransfer.Rows[i]["Status"] = 1;
                                    ClearCatalogTempforServerTransfer_MDB(zTempConnString, lngID, blnMaxRetry, false, 0);
                                }
                            }

                            // Checkpoint 4.2 is reached after either the split or the single-file
                            // handling of a row.
                            if (strNpLog == "True" || strNpLog == "Trans")
                                WriteLogFile("StartTransfer(). --> 4.2", 0, 1);
                        }

                        if (strNpLog == "True" || strNpLog == "Trans")
                            WriteLogFile("StartTransfer(). --> 3.2", 0, 1);
                    }
                    if (strNpLog == "True" || strNpLog == "Trans")
                        WriteLogFile("StartTransfer(). --> 2.3", 0, 1);
                }

                if (strNpLog == "True" || strNpLog == "Trans")
                    WriteLogFile("StartTransfer(). --> 1.4", 0, 1);

                // Dispose throws on a null table, left by a cancel or a failed first connect. The
                // empty catch absorbs that, so the status is still set below.
                try
                {
                    objDTtransfer.Dispose();
                    objDTtransfer = null;
                }
                catch (Exception) { }

                // This is reached whenever the try body runs to its end, including after a break
                // out of the row loop.
                ST_TransferStatus = "Completed";
                sTransferProgress = "";
            }
            catch (Exception ex)
            {
                // Any exception not handled inside the rows ends the batch here. The message and
                // both connection strings are logged.
                WriteLogFile("Excp(StartTransfer()). Ex -- " + ex.Message.ToString(), 0, 1);
                // When a SQL password is set, it is replaced with asterisks before either
                // connection string is logged. An empty password logs the string as built.
                WriteLogFile("StartTransfer(). --> Batch ConnStrMDB : " + (string.IsNullOrEmpty(SQLPassword) ? zTempConnString : zTempConnString.Replace(SQLPassword, "****")), 0, 1);
                WriteLogFile("StartTransfer(). --> Trans. ConnStr : " + (string.IsNullOrEmpty(SQLPassword) ? zConnString : zConnString.Replace(SQLPassword, "****")), 0, 1);
                // An error clears the progress text and reports Error. The table is then released
                // the same way as on the normal path.
                ST_TransferStatus = "Error";
                sTransferProgress = String.Empty;
                try
                {
                    objDTtransfer.Dispose();
                    objDTtransfer = null;
                }
                catch (Exception)
                {
                }

            }

			// The final status is traced only when verbose logging is on, and this runs after both
			// the normal and the error path.
			if(strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("StartTransfer(). --> ST_TransferStatus : " + ST_TransferStatus, 0, 1);
                WriteLogFile("StartTransfer(). --> End", 0, 1);
            }
		}
        #endregion
    }
}
