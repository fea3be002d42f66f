/*
 * Copies the pending catalog rows of one set from a batch store into the Catalog table of a SQL
 * Server transaction database, one row at a time. For each row it opens the shared connection,
 * inserts the row with either the Catalog_Insert_SP stored procedure or a parameterized INSERT
 * built for that row, and updates the chunk bookkeeping when the row carries a BBCatID. It then
 * closes the connection, publishes the new identity through catID in split mode, and deletes the
 * row from the batch store once the insert has succeeded. Instance fields choose the path, carry
 * the chunk counters between the helper calls and collect database errors for the session.
 * HideConnStringPassword masks credentials in the connection strings that the method writes to the
 * log.
 */
using Delimon.Win32.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using Dart.PowerTCP.Ftp;
using System.Data.SqlClient;
namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Returns true when the batch held at least one row for intSetID, whatever happened to the
        /// individual rows. It returns false when the fetched table is null or empty, or when an
        /// exception reaches the outer catch; such an exception also stops any rows still waiting.
        /// A row whose insert throws is logged, marked as not inserted and kept in the batch store,
        /// and the loop goes on to the next row. Whenever the method returns, the DB timing log is
        /// closed if that mode is on.
        /// </summary>
        private bool InsertPrimaryCatalogforTransBatch_SQL(string sBatchConnString, int intSetID, string sTransConnectionString)
        {
            // Rows-affected count from the stored procedure call, checked afterwards to decide
            // whether the chunk bookkeeping runs.
            long intCount = 0;
            // Holds the newest Catalog identity in split mode. It is declared outside the loop and
            // never reset per row, so if a row's identity cannot be read, catID is given the last
            // value that was read successfully.
            long lngCatalogID = 0;
            // Replaced with a new output parameter for each stored procedure call, so the
            // split-mode read after the call always takes the @ID of the current row.
            SqlParameter CatalogIDParam = new SqlParameter();
            // Passed to every UpdateToBBCatalog call. It is cleared at the start of each row and
            // set only when that row has a non-empty Plugin value.
            bool IsPluginExist = false;
            // In "DB" and "DB-Trans" log modes the method is timed. Every return path below stops
            // swTransDB and writes the elapsed time, so begin and end entries always come in
            // pairs.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_SQL() => Begin.", 0, 0);
                // Restart resets the shared stopwatch and starts it again, so the time logged at
                // the end covers only this call.
                swTransDB.Restart();
            }
            // Trace modes "True" and "Trans" log both connection strings. They go through
            // HideConnStringPassword first, so no password values are written.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforTransBatch_SQL().", 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> sBatchConnString : " + HideConnStringPassword(sBatchConnString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> sTransConnectionString : " + HideConnStringPassword(sTransConnectionString), 0, 1);
            }
            try
            {
                // Created once for the whole batch, but opened and closed again for each row
                // inside the loop. The using block disposes it on every exit, including when an
                // exception leaves a row's connection open.
                using (SqlConnection transCn = new SqlConnection(sTransConnectionString))
                {
                    DataTable dt = new DataTable();
                    // IsSQLTempDatabase selects which reader supplies the pending rows. Both
                    // readers return a DataTable that is handled the same way below.
                    if (IsSQLTempDatabase)
                    {
                        dt = GetCatalogTempRecordsforBatch_TempSQL(sBatchConnString, intSetID);
                    }
                    else
                    {
                        dt = GetCatalogTempRecordsforBatch(sBatchConnString, intSetID);
                    }
                    // Declared outside the loop so that the insert-path catch can log the exact
                    // statement that failed.
                    string strQuery = "";
                    // A null table and a table with no rows both end in the false returns further
                    // down, and in each case the timing log is still closed.
                    if (dt != null)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            // Each pass inserts one row and then removes it from the batch store.
                            // A failure on one row does not stop the next one unless the exception
                            // escapes to the outer catch.
                            for (int i1 = 0; i1 < dt.Rows.Count; i1++)
                            {
                                // Reset for every row, because IsPluginExist only reports whether
                                // the current row has a Plugin value.
                                IsPluginExist = false;
                                // Opened for each row and closed near the end of the same pass. If
                                // Open throws, control goes to the outer catch and the remaining
                                // rows are skipped.
                                transCn.Open();
                                // Starts as true and is set to false only by the insert catches.
                                // The batch-store delete further down runs only while it is still
                                // true.
                                bool bRowInserted = true;
                                // IsSPInsert selects the stored procedure path. The else branch
                                // builds an INSERT whose column list can change from row to row.
                                if (IsSPInsert)
                                {
                                    try
                                    {
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - Start", 3, 1);
                                        // Every parameter of Catalog_Insert_SP is added on every
                                        // call. Empty fields are replaced by default strings
                                        // instead of being left out, so the procedure always
                                        // receives the same parameter set.
                                        SqlCommand sqlComm = new SqlCommand("Catalog_Insert_SP", transCn);
                                        sqlComm.CommandType = CommandType.StoredProcedure;
                                        sqlComm.CommandTimeout = intCommandTimeOut;
                                        // Output parameter that receives the new Catalog identity.
                                        // It is read after execution only when bSplit is set.
                                        CatalogIDParam = new SqlParameter();
                                        CatalogIDParam.ParameterName = "@ID";
                                        CatalogIDParam.Size = 8;
                                        CatalogIDParam.Direction = ParameterDirection.Output;
                                        sqlComm.Parameters.Add(CatalogIDParam);
                                        // Values are compared as text, so DBNull and an empty
                                        // string both count as empty, because DBNull's ToString
                                        // gives an empty string.
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["DateStamp"].ToString()))
                                        {
                                            // The current time is formatted to whole seconds in
                                            // month/day/year 12-hour form and parsed back, so the
                                            // value passed has no fractional seconds.
                                            sqlComm.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                        }
                                        else
                                        {
                                            // A stored date is parsed and then passed as formatted
                                            // text in the same month/day/year 12-hour form. A
                                            // value that cannot be parsed throws and the row is
                                            // marked as not inserted.
                                            sqlComm.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(dt.Rows[i1]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                        }
                                        // Each of the blocks that follow uses the same rule: an
                                        // empty column becomes a fixed default string, and
                                        // otherwise the column text is passed through unchanged,
                                        // leaving type conversion to the procedure.
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["SetNameID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_SetNameID", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_SetNameID", dt.Rows[i1]["SetNameID"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["Extension"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Extension", "001");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Extension", dt.Rows[i1]["Extension"].ToString());
                                        }
                                        // BBExtension takes the raw Extension text, even when
                                        // empty, not the "001" default that was sent to the
                                        // procedure. UpdateToBBCatalog receives this raw value.
                                        BBExtension = dt.Rows[i1]["Extension"].ToString();
                                        // An empty File column sends an empty string, and that
                                        // holds even in isBMR mode.
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["File"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_File", "");
                                        }
                                        else
                                        {
                                            // In isBMR mode, File comes from the first two
                                            // characters of StoreName and not from the File
                                            // column.
                                            if (isBMR)
                                            {
                                                string strFileName = dt.Rows[i1]["StoreName"].ToString();
                                                // Substring(0, 2) throws when StoreName is shorter
                                                // than two characters. The exception reaches the
                                                // stored procedure catch and the row is marked as
                                                // not inserted.
                                                strFileName = strFileName.Substring(0, 2);
                                                if (strFileName.Contains("_"))
                                                {
                                                    // Example: StoreName "C_rest" gives "C_", which
                                                    // becomes "C:.VHD". A prefix with no underscore,
                                                    // such as "CD", is passed through unchanged.
                                                    strFileName = strFileName.Replace("_", ":.VHD");
                                                }
                                                sqlComm.Parameters.AddWithValue("@_File", strFileName);
                                            }
                                            else
                                            {
                                                sqlComm.Parameters.AddWithValue("@_File", dt.Rows[i1]["File"].ToString());
                                            }
                                        }
                                        // Restore is always sent as "0", whatever the batch row
                                        // holds.
                                        sqlComm.Parameters.AddWithValue("@_Restore", "0");
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["Status"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Status", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Status", dt.Rows[i1]["Status"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["Attributes"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Attributes", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Attributes", dt.Rows[i1]["Attributes"].ToString());
                                        }
                                        // When Plugin matches this one value, ExchFileName is used
                                        // as the file name if it is present, and Filename
                                        // otherwise. The isBMR rewrite is not applied on this
                                        // branch.
                                        if (!String.IsNullOrEmpty(dt.Rows[i1]["Plugin"].ToString()) && dt.Rows[i1]["Plugin"].ToString() == "Exchange Server")
                                        {
                                            if (!String.IsNullOrEmpty(dt.Rows[i1]["ExchFileName"].ToString()))
                                                sqlComm.Parameters.AddWithValue("@_Filename", dt.Rows[i1]["ExchFileName"].ToString());
                                            else
                                                sqlComm.Parameters.AddWithValue("@_Filename", dt.Rows[i1]["Filename"].ToString());
                                        }
                                        else
                                        {
                                            if (String.IsNullOrEmpty(dt.Rows[i1]["Filename"].ToString()))
                                            {
                                                sqlComm.Parameters.AddWithValue("@_Filename", "");
                                            }
                                            else
                                            {
                                                // Same two-character StoreName rewrite as for File,
                                                // but the suffix is lower case here: "C_" becomes
                                                // "C:.vhd".
                                                if (isBMR)
                                                {
                                                    string strFileName = dt.Rows[i1]["StoreName"].ToString();
                                                    strFileName = strFileName.Substring(0, 2);
                                                    if (strFileName.Contains("_"))
                                                    {
                                                        strFileName = strFileName.Replace("_", ":.vhd");
                                                    }
                                                    sqlComm.Parameters.AddWithValue("@_Filename", strFileName);
                                                }
                                                else
                                                {
                                                    sqlComm.Parameters.AddWithValue("@_Filename", dt.Rows[i1]["Filename"].ToString());
                                                }
                                            }
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["StoreMethod"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_StoreMethod", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_StoreMethod", dt.Rows[i1]["StoreMethod"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["StoreName"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_StoreName", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_StoreName", dt.Rows[i1]["StoreName"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["LongPathID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_LongPathID", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_LongPathID", dt.Rows[i1]["LongPathID"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["OrigSize"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_OrigSize", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_OrigSize", dt.Rows[i1]["OrigSize"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["PrepSize"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PrepSize", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PrepSize", dt.Rows[i1]["PrepSize"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["PrepResult"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PrepResult", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PrepResult", dt.Rows[i1]["PrepResult"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["TrfResult"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_TrfResult", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_TrfResult", dt.Rows[i1]["TrfResult"].ToString());
                                        }
                                        // An empty EncryptMethod defaults to "1" on this path,
                                        // while the INSERT path sends 0 for the same empty column.
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["EncryptMethod"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_EncryptMethod", "1");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_EncryptMethod", dt.Rows[i1]["EncryptMethod"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["SubFolder"].ToString()))
                                        {
                                            // An empty SubFolder defaults to "/001" here, while
                                            // the INSERT path sends the empty text as it is.
                                            sqlComm.Parameters.AddWithValue("@_SubFolder", "/001");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_SubFolder", dt.Rows[i1]["SubFolder"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["Patch"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Patch", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Patch", dt.Rows[i1]["Patch"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["PatchName"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PatchName", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PatchName", dt.Rows[i1]["PatchName"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["FullPFolder"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_FullPFolder", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_FullPFolder", dt.Rows[i1]["FullPFolder"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["Plugin"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Plugin", "");
                                        }
                                        else
                                        {
                                            // Only this path's Plugin check sets IsPluginExist.
                                            // The same flag is passed to the chunk updates after
                                            // the call.
                                            IsPluginExist = true;
                                            sqlComm.Parameters.AddWithValue("@_Plugin", dt.Rows[i1]["Plugin"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["BackupLocation"].ToString()))
                                        {
                                            // An empty BackupLocation defaults to the string
                                            // "1000", while the INSERT path passes the column text
                                            // unchanged.
                                            sqlComm.Parameters.AddWithValue("@_BackupLocation", "1000");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_BackupLocation", dt.Rows[i1]["BackupLocation"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["DependentFolder"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_DependentFolder", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_DependentFolder", dt.Rows[i1]["DependentFolder"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["DependentSN"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_DependentSN", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_DependentSN", dt.Rows[i1]["DependentSN"].ToString());
                                        }
                                        // Handled like DateStamp. Empty means the current time at
                                        // whole seconds, and anything else is parsed and re-sent
                                        // as formatted text.
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["ModifiedDate"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(dt.Rows[i1]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["PatchResult"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PatchResult", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PatchResult", dt.Rows[i1]["PatchResult"].ToString());                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["LPathID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_LPathID", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_LPathID", dt.Rows[i1]["LPathID"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["PartialPurge"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PartialPurge", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_PartialPurge", dt.Rows[i1]["PartialPurge"].ToString());
                                        }
                                        // An empty ProcessStage defaults to "4" on this path,
                                        // while the INSERT path passes the raw text.
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["ProcessStage"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_ProcessStage", "4");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_ProcessStage", dt.Rows[i1]["ProcessStage"].ToString());
                                        }
                                        // FileIndex comes from the directory part of FileName. Any
                                        // failure while computing it falls back to "0" and does
                                        // not fail the row.
                                        int intLPathID = 0;
                                        try
                                        {
                                            // FileInfo only parses the path here and does not need
                                            // the file to exist. An empty or malformed path throws
                                            // and ends in the catch below.
                                            System.IO.FileInfo lGetDirInfo = new System.IO.FileInfo(dt.Rows[i1]["FileName"].ToString()); //Get Directory Name 
                                            string strLongDirName = lGetDirInfo.DirectoryName;
                                            // Any LPathID of zero or less counts as 0. A
                                            // non-numeric value throws and goes to the catch,
                                            // which also leads to FileIndex "0".
                                            if (dt.Rows[i1]["LPathID"].ToString() == "")
                                                intLPathID = 0;
                                            else if (Convert.ToInt32(dt.Rows[i1]["LPathID"].ToString()) > 0)
                                                intLPathID = Convert.ToInt32(dt.Rows[i1]["LPathID"].ToString());
                                            else
                                                intLPathID = 0;

                                            // Example: with LPathID 0, "C:\Data\a.txt" has
                                            // DirectoryName "C:\Data", so FileIndex is "7".
                                            // "C:\a.txt" has DirectoryName "C:\", length 3, so
                                            // FileIndex is "2". Any positive LPathID gives "0".
                                            if (intLPathID > 0)
                                                sqlComm.Parameters.AddWithValue("@_FileIndex", "0");
                                            else if (strLongDirName.Trim().Length == 3) //Root Folder
                                                sqlComm.Parameters.AddWithValue("@_FileIndex", "2");
                                            else
                                                sqlComm.Parameters.AddWithValue("@_FileIndex", strLongDirName.Length.ToString());
                                        }
                                        catch (Exception exLastCatIDSql1)
                                        {
                                            // The three message fragments are the only errors
                                            // copied into sTrans_DBError and recorded for the
                                            // session. Every other error here only resets
                                            // FileIndex, and this catch writes no log entry.
                                            if (exLastCatIDSql1.Message.ToString().ToLower().Contains("system resource exceeded") || exLastCatIDSql1.Message.ToString().ToLower().Contains("unspecified error") || exLastCatIDSql1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sTrans_DBError = exLastCatIDSql1.Message.ToString();
                                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }
                                            intLPathID = 0;
                                            sqlComm.Parameters.AddWithValue("@_FileIndex", "0");
                                        }

                                        // When strVersion is empty, a fixed version string is
                                        // sent. The INSERT path passes strVersion even when it is
                                        // empty.
                                        if (String.IsNullOrEmpty(strVersion))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_FileVersion", strVersion);
                                        }
                                        // A non-empty Split must be text that Convert.ToBoolean
                                        // accepts, such as "True" or "False". Any other text
                                        // throws and the row is marked as not inserted.
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["Split"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Split", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_Split", Convert.ToBoolean(dt.Rows[i1]["Split"].ToString()));
                                        }

                                        // BitBackupModule and SplitCount are converted to int
                                        // here, not passed as text. Non-numeric text throws and
                                        // fails the row.
                                        if (dt.Rows[i1]["BitBackupModule"].ToString() == "")
                                            sqlComm.Parameters.AddWithValue("@_BitBackupModule", 0);
                                        else
                                            sqlComm.Parameters.AddWithValue("@_BitBackupModule", Convert.ToInt32(dt.Rows[i1]["BitBackupModule"].ToString()));

                                        if (dt.Rows[i1]["SplitCount"].ToString() == "")
                                            sqlComm.Parameters.AddWithValue("@_SplitCount", 0);
                                        else
                                            sqlComm.Parameters.AddWithValue("@_SplitCount", Convert.ToInt32(dt.Rows[i1]["SplitCount"].ToString()));

                                        //Cloud Backup info
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["CloudBackupLocation"].ToString()))
                                        {
                                            // An empty CloudBackupLocation sends a fixed string of
                                            // zeros, while the INSERT path sends the empty text.
                                            sqlComm.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_CloudBackupLocation", dt.Rows[i1]["CloudBackupLocation"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["S3ID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_S3ID", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_S3ID", dt.Rows[i1]["S3ID"].ToString());
                                        }

                                        if (String.IsNullOrEmpty(dt.Rows[i1]["ODID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_ODID", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_ODID", dt.Rows[i1]["ODID"].ToString());
                                        }

                                        if (String.IsNullOrEmpty(dt.Rows[i1]["GDID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_GDID", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_GDID", dt.Rows[i1]["GDID"].ToString());
                                        }

                                        if (String.IsNullOrEmpty(dt.Rows[i1]["OneDriveFileID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_OneDriveFileID", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_OneDriveFileID", dt.Rows[i1]["OneDriveFileID"].ToString());
                                        }
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["GoogleDriveFileID"].ToString()))
                                        {
                                            sqlComm.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_GoogleDriveFileID", dt.Rows[i1]["GoogleDriveFileID"].ToString());
                                        }

                                        //Add new columns for BB Update
                                        if (String.IsNullOrEmpty(dt.Rows[i1]["BBCatID"].ToString()))
                                        {
                                            // The parameter gets the BBCatID text, or "0" when it
                                            // is empty. The chunk logic below reads the same
                                            // column again as a number.
                                            sqlComm.Parameters.AddWithValue("@_BBCatID", "0");
                                        }
                                        else
                                        {
                                            sqlComm.Parameters.AddWithValue("@_BBCatID", dt.Rows[i1]["BBCatID"].ToString());
                                        }
                                        // These shared fields are cleared for every row so that
                                        // nothing from the previous row reaches the comparison
                                        // after the insert. Any of them may be filled in by
                                        // SelectFromBBCatalog.
                                        BBCatID = 0;
                                        TotalChunckCount = 0;
                                        TotalChunckTransferCount = 0;
                                        BBOrigName = "";
                                        // DBNull becomes 0. Any other value is converted with
                                        // Convert.ToInt64 and throws if it is not numeric.
                                        BBCatID = (dt.Rows[i1]["BBCatID"] == System.DBNull.Value) ? 0 : Convert.ToInt64(dt.Rows[i1]["BBCatID"]);
                                        if (BBCatID > 0)
                                        {
                                            // Called before the insert, so that whatever it stores
                                            // in the shared chunk fields is in place when the
                                            // insert result is checked.
                                            SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                        }
                                        // Any nonzero result counts as success, and that includes
                                        // -1, which ADO.NET returns when the procedure reports no
                                        // row counts.
                                        intCount = sqlComm.ExecuteNonQuery();
                                        if(intCount != 0)
                                        {
                                            // Only rows that belong to a chunked entry, where
                                            // BBCatID is greater than 0, update the chunk catalog.
                                            if (BBCatID > 0)
                                            {
                                                TotalChunckTransferCount++;
                                                // When BBCatIDStatus is 1 and the transferred count
                                                // matches the expected total, UpdateToBBCatalog is
                                                // called twice, first with flags (false, true) and
                                                // then with (true, false). In every other case it is
                                                // called once with (false, false).
                                                if (BBCatIDStatus == 1)
                                                {
                                                    // Example: if SelectFromBBCatalog leaves
                                                    // TotalChunckCount at 1 and TotalChunckTransferCount
                                                    // at 0, the increment makes both 1, and the two-call
                                                    // completion branch runs.
                                                    if (TotalChunckCount == TotalChunckTransferCount)
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, IsPluginExist);
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, IsPluginExist);
                                                    }
                                                    else
                                                    {
                                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, IsPluginExist);
                                                    }
                                                }
                                                else
                                                {
                                                    UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, IsPluginExist);
                                                }
                                            }
                                        }                                        
                                        // In split mode the new identity comes from the @ID output
                                        // parameter. A null or unconvertible value is ignored, and
                                        // lngCatalogID keeps what it held before.
                                        if (bSplit)
                                        {
                                            try
                                            {
                                                lngCatalogID = Convert.ToInt64(CatalogIDParam.Value);
                                            }
                                            catch (Exception) { }
                                        }
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - Result: " + intCount, 3, 1);
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() - Stored Procedure - End", 3, 1);
                                        sqlComm.Dispose();
                                    }
                                    catch (Exception exSpCatSql1)
                                    {
                                        // Same message test as the other catches: only the three
                                        // known fragments are recorded for the session. Every
                                        // failure is logged, and the row stays in the batch store.
                                        if (exSpCatSql1.Message.ToString().ToLower().Contains("system resource exceeded") || exSpCatSql1.Message.ToString().ToLower().Contains("unspecified error") || exSpCatSql1.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                        {
                                            sTrans_DBError = exSpCatSql1.Message.ToString();
                                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                                        }
                                        WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()) Stored Procedure SQL Ex: " + exSpCatSql1.Message.ToString(), 0, 0);
                                        bRowInserted = false;
                                    }
                                }
                                else
                                {
                                    // The column list and the VALUES list are built in the same
                                    // order, with PatchName and Plugin included only when the row
                                    // has them. Both lists must change together, and the matching
                                    // parameters below are added under the same conditions.
                                    strQuery = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                                    // When PatchName is empty, the column is left out of the
                                    // INSERT, and the database default or NULL applies.
                                    if (!String.IsNullOrEmpty(dt.Rows[i1]["PatchName"].ToString()))
                                        strQuery += "[PatchName], ";
                                    strQuery += "[FullPFolder], ";
                                    // IsPluginExist is set here and set again when the VALUES list
                                    // is built. Both checks test the same column, so the two
                                    // settings always agree.
                                    if (!String.IsNullOrEmpty(dt.Rows[i1]["Plugin"].ToString()))
                                    {
                                        IsPluginExist = true;
                                        strQuery += "[Plugin], ";
                                    }
                                    strQuery += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID])";
                                    strQuery += " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @LongPathID, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                                    if (!String.IsNullOrEmpty(dt.Rows[i1]["PatchName"].ToString()))
                                        strQuery += "@PatchName, ";
                                    strQuery += "@FullPFolder, ";
                                    if (!String.IsNullOrEmpty(dt.Rows[i1]["Plugin"].ToString()))
                                    {
                                        IsPluginExist = true;
                                        strQuery += "@Plugin, ";
                                    }
                                    // In split mode the batch also selects SCOPE_IDENTITY(), so
                                    // that ExecuteScalar below returns the identity of the row
                                    // just inserted.
                                    if (bSplit)
                                    {
                                        strQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID);SELECT SCOPE_IDENTITY();";
                                    }
                                    else
                                    {
                                        strQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID)";
                                    }

                                    // Trace modes log the full statement. It holds only parameter
                                    // names, so no row values appear in the log.
                                    if (strNpLog == "True" || strNpLog == "Trans")
                                    {
                                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> query : " + strQuery, 0, 1);
                                    }
                                     
                                    // The command is disposed by the using block. The explicit
                                    // Dispose further down only adds logging if disposal throws.
                                    using (SqlCommand command = new SqlCommand(strQuery, transCn))
                                    {
                                        try
                                        {
                                            // No empty check here: an empty or unparseable
                                            // DateStamp makes Convert.ToDateTime throw, and the
                                            // catch marks the row as not inserted.
                                            command.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(dt.Rows[i1]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                            // Numeric columns on this path are converted in the
                                            // client. Empty becomes 0, and text that will not
                                            // convert throws and fails the whole row.
                                            if (dt.Rows[i1]["SetNameID"].ToString() == "")
                                                command.Parameters.AddWithValue("@SetNameID", 0);
                                            else
                                                command.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(dt.Rows[i1]["SetNameID"].ToString()));
                                            command.Parameters.AddWithValue("@Extension", dt.Rows[i1]["Extension"].ToString());
                                            BBExtension = dt.Rows[i1]["Extension"].ToString();
                                            // Unlike the stored procedure path, the File rewrite
                                            // in isBMR mode happens even when the File column is
                                            // empty. It throws if StoreName is shorter than two
                                            // characters.
                                            if (isBMR)
                                            {
                                                string strFileName = dt.Rows[i1]["StoreName"].ToString();
                                                strFileName = strFileName.Substring(0, 2);
                                                if (strFileName.Contains("_"))
                                                {
                                                    strFileName = strFileName.Replace("_", ":.VHD");
                                                }
                                                command.Parameters.AddWithValue("@File", strFileName);
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@File", dt.Rows[i1]["File"].ToString());
                                            }
                                            // Restore is always 0 for new rows, the same as on the
                                            // stored procedure path.
                                            command.Parameters.AddWithValue("@Restore", 0);
                                            if (dt.Rows[i1]["Status"].ToString() == "")
                                                command.Parameters.AddWithValue("@Status", 0);
                                            else
                                                command.Parameters.AddWithValue("@Status", Convert.ToInt32(dt.Rows[i1]["Status"].ToString()));
                                            command.Parameters.AddWithValue("@Attributes", dt.Rows[i1]["Attributes"].ToString());
                                            // The order of checks is different from the stored
                                            // procedure path. isBMR is tested before the plugin
                                            // check, so in BMR mode the StoreName rewrite wins
                                            // even for that plugin.
                                            if (isBMR)
                                            {
                                                string strFileName = dt.Rows[i1]["StoreName"].ToString();
                                                strFileName = strFileName.Substring(0, 2);
                                                if (strFileName.Contains("_"))
                                                {
                                                    strFileName = strFileName.Replace("_", ":.vhd");
                                                }
                                                command.Parameters.AddWithValue("@Filename", strFileName);
                                            }
                                            else if (!String.IsNullOrEmpty(dt.Rows[i1]["Plugin"].ToString()) && dt.Rows[i1]["Plugin"].ToString() == "Exchange Server")
                                            {
                                                if (!String.IsNullOrEmpty(dt.Rows[i1]["ExchFileName"].ToString()))
                                                    command.Parameters.AddWithValue("@Filename", dt.Rows[i1]["ExchFileName"].ToString());
                                                else
                                                    command.Parameters.AddWithValue("@Filename", dt.Rows[i1]["Filename"].ToString());
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@Filename", dt.Rows[i1]["Filename"].ToString());
                                            }
                                            if (dt.Rows[i1]["StoreMethod"].ToString() == "")
                                                command.Parameters.AddWithValue("@StoreMethod", 0);
                                            else
                                                command.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(dt.Rows[i1]["StoreMethod"].ToString()));
                                            command.Parameters.AddWithValue("@StoreName", dt.Rows[i1]["StoreName"].ToString());
                                            if (dt.Rows[i1]["LongPathID"].ToString() == "")
                                                command.Parameters.AddWithValue("@LongPathID", 0);
                                            else
                                                command.Parameters.AddWithValue("@LongPathID", Convert.ToInt32(dt.Rows[i1]["LongPathID"].ToString()));
                                            // OrigSize and PrepSize are converted to Int64 so that
                                            // sizes above the int range are accepted. The other
                                            // counters use Int32 and throw on larger values.
                                            if (dt.Rows[i1]["OrigSize"].ToString() == "")
                                                command.Parameters.AddWithValue("@OrigSize", 0);
                                            else
                                                command.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(dt.Rows[i1]["OrigSize"].ToString()));
                                            if (dt.Rows[i1]["PrepSize"].ToString() == "")
                                                command.Parameters.AddWithValue("@PrepSize", 0);
                                            else
                                                command.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(dt.Rows[i1]["PrepSize"].ToString()));
                                            if (dt.Rows[i1]["PrepResult"].ToString() == "")
                                                command.Parameters.AddWithValue("@PrepResult", 0);
                                            else
                                                command.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(dt.Rows[i1]["PrepResult"].ToString()));
                                            if (dt.Rows[i1]["TrfResult"].ToString() == "")
                                                command.Parameters.AddWithValue("@TrfResult", 0);
                                            else
                                                command.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(dt.Rows[i1]["TrfResult"].ToString()));
                                            // An empty EncryptMethod sends 0 on this path.
                                            if (dt.Rows[i1]["EncryptMethod"].ToString() == "")
                                                command.Parameters.AddWithValue("@EncryptMethod", 0);
                                            else
                                                command.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(dt.Rows[i1]["EncryptMethod"].ToString()));
                                            command.Parameters.AddWithValue("@SubFolder", dt.Rows[i1]["SubFolder"].ToString());
                                            if (dt.Rows[i1]["Patch"].ToString() == "")
                                                command.Parameters.AddWithValue("@Patch", 0);
                                            else
                                                command.Parameters.AddWithValue("@Patch", Convert.ToInt32(dt.Rows[i1]["Patch"].ToString()));
                                            // Added only when the column was put into the
                                            // statement above. A parameter for a column that is
                                            // not in the statement would not match any
                                            // placeholder.
                                            if (!String.IsNullOrEmpty(dt.Rows[i1]["PatchName"].ToString()))
                                                command.Parameters.AddWithValue("@PatchName", dt.Rows[i1]["PatchName"].ToString());
                                            command.Parameters.AddWithValue("@FullPFolder", dt.Rows[i1]["FullPFolder"].ToString());
                                            // Added under the same non-empty condition that added
                                            // @Plugin to the VALUES list.
                                            if (!String.IsNullOrEmpty(dt.Rows[i1]["Plugin"].ToString()))
                                                command.Parameters.AddWithValue("@Plugin", dt.Rows[i1]["Plugin"].ToString());
                                            // These text columns are passed unchanged, so empty
                                            // values reach the table as empty strings and not as
                                            // the defaults used by the stored procedure path.
                                            command.Parameters.AddWithValue("@BackupLocation", dt.Rows[i1]["BackupLocation"].ToString());
                                            command.Parameters.AddWithValue("@DependentFolder", dt.Rows[i1]["DependentFolder"].ToString());
                                            command.Parameters.AddWithValue("@DependentSN", dt.Rows[i1]["DependentSN"].ToString());
                                            // ModifiedDate gets the same parse-and-format
                                            // treatment as DateStamp and has no empty check
                                            // either.
                                            command.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(dt.Rows[i1]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                            if (dt.Rows[i1]["PatchResult"].ToString() == "")
                                                command.Parameters.AddWithValue("@PatchResult", 0);
                                            else
                                                command.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(dt.Rows[i1]["PatchResult"].ToString()));
                                            if (dt.Rows[i1]["LPathID"].ToString() == "")
                                                command.Parameters.AddWithValue("@LPathID", 0);
                                            else
                                                command.Parameters.AddWithValue("@LPathID", Convert.ToInt32(dt.Rows[i1]["LPathID"].ToString()));
                                            // PartialPurge and ProcessStage are passed as raw
                                            // text, with no defaults.
                                            command.Parameters.AddWithValue("@PartialPurge", dt.Rows[i1]["PartialPurge"].ToString());
                                            command.Parameters.AddWithValue("@ProcessStage", dt.Rows[i1]["ProcessStage"].ToString());
                                            // Any non-zero LPathID that parses is accepted here.
                                            // The FileIndex check below looks only for values
                                            // greater than 0.
                                            int intLPathID = dt.Rows[i1]["LPathID"].ToString() == "" ? 0 : Convert.ToInt32(dt.Rows[i1]["LPathID"].ToString());
                                            // On this path a failure in FileInfo, or a null
                                            // DirectoryName for a root path like "C:\", is not
                                            // caught locally. It fails the whole row instead of
                                            // falling back to FileIndex 0.
                                            System.IO.FileInfo lGetDirInfo = new System.IO.FileInfo(dt.Rows[i1]["FileName"].ToString()); //Get Directory Name 
                                            string strLongDirName = lGetDirInfo.DirectoryName;
                                            // Uses the trimmed directory length, so "C:\Data"
                                            // still gives 7, and the root directory "C:\" still
                                            // gives 2.
                                            if (intLPathID > 0)
                                                command.Parameters.AddWithValue("@FileIndex", 0);
                                            else if (strLongDirName.Trim().Length == 3) //Root Folder
                                                command.Parameters.AddWithValue("@FileIndex", 2);
                                            else
                                                command.Parameters.AddWithValue("@FileIndex", strLongDirName.Trim().Length);
                                            // strVersion is passed even when it is empty, with no
                                            // default.
                                            command.Parameters.AddWithValue("@FileVersion", strVersion);

                                            // Non-empty Split text must be accepted by
                                            // Convert.ToBoolean, or the row fails.
                                            if (String.IsNullOrEmpty(dt.Rows[i1]["Split"].ToString()))
                                            {
                                                command.Parameters.AddWithValue("@Split", "0");
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@Split", Convert.ToBoolean(dt.Rows[i1]["Split"].ToString()));
                                            }

                                            if (dt.Rows[i1]["BitBackupModule"].ToString() == "")
                                                command.Parameters.AddWithValue("@BitBackupModule", 0);
                                            else
                                                command.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(dt.Rows[i1]["BitBackupModule"].ToString()));
                                            if (dt.Rows[i1]["SplitCount"].ToString() == "")
                                                command.Parameters.AddWithValue("@SplitCount", 0);
                                            else
                                                command.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(dt.Rows[i1]["SplitCount"].ToString()));

                                            //Cloud Backup info
                                            command.Parameters.AddWithValue("@CloudBackupLocation", dt.Rows[i1]["CloudBackupLocation"].ToString());

                                            // The three cloud ID columns are converted with
                                            // Convert.ToInt32. Empty gives 0.
                                            if (dt.Rows[i1]["S3ID"].ToString() == "")
                                                command.Parameters.AddWithValue("@S3ID", 0);
                                            else
                                                command.Parameters.AddWithValue("@S3ID", Convert.ToInt32(dt.Rows[i1]["S3ID"].ToString()));

                                            if (dt.Rows[i1]["ODID"].ToString() == "")
                                                command.Parameters.AddWithValue("@ODID", 0);
                                            else
                                                command.Parameters.AddWithValue("@ODID", Convert.ToInt32(dt.Rows[i1]["ODID"].ToString()));

                                            if (dt.Rows[i1]["GDID"].ToString() == "")
                                                command.Parameters.AddWithValue("@GDID", 0);
                                            else
                                                command.Parameters.AddWithValue("@GDID", Convert.ToInt32(dt.Rows[i1]["GDID"].ToString()));
                                            // The two cloud file ID columns are passed as raw
                                            // text, so empty values stay empty strings.
                                            command.Parameters.AddWithValue("@OneDriveFileID", dt.Rows[i1]["OneDriveFileID"].ToString());
                                            command.Parameters.AddWithValue("@GoogleDriveFileID", dt.Rows[i1]["GoogleDriveFileID"].ToString());
                                            // BBCatID is sent as text, with "0" for empty, the
                                            // same as on the stored procedure path.
                                            if (String.IsNullOrEmpty(dt.Rows[i1]["BBCatID"].ToString()))
                                            {
                                                command.Parameters.AddWithValue("@BBCatID", "0");
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue("@BBCatID", dt.Rows[i1]["BBCatID"].ToString());
                                            }
                                            // The shared chunk fields are cleared again before
                                            // SelectFromBBCatalog may fill them for this row.
                                            BBCatID = 0;
                                            TotalChunckCount = 0;
                                            TotalChunckTransferCount = 0;
                                            BBOrigName = "";
                                            BBCatID = (dt.Rows[i1]["BBCatID"] == System.DBNull.Value) ? 0 : Convert.ToInt64(dt.Rows[i1]["BBCatID"]);
                                            if (BBCatID > 0)
                                            {
                                                SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                            }
                                            // Stays 0 unless execution reports an inserted row.
                                            // The chunk bookkeeping checks it.
                                            int iCount = 0;
                                            // Execution and the chunk catalog updates are
                                            // serialized for callers that lock the same instance.
                                            // The fields reset just above sit outside this lock.
                                            lock (this)
                                            {
                                                command.CommandTimeout = intCommandTimeOut;
                                                // In split mode ExecuteScalar returns the
                                                // SCOPE_IDENTITY value. If that identity is not
                                                // positive, the row counts as not inserted for the
                                                // chunk logic only.
                                                if (bSplit)
                                                {
                                                    lngCatalogID = Convert.ToInt64(command.ExecuteScalar());
                                                    // Converts the identity into the same
                                                    // zero-or-nonzero signal that the non-split branch
                                                    // gets from ExecuteNonQuery.
                                                    iCount = lngCatalogID > 0 ? 1 : 0;
                                                }
                                                else
                                                {
                                                    // Returns the number of rows inserted, 1 for a
                                                    // single-row INSERT.
                                                    iCount = command.ExecuteNonQuery();
                                                }
                                                // Same chunk bookkeeping as on the stored procedure
                                                // path: count the transfer, then finish or just
                                                // update the BBCatID entry.
                                                if (iCount != 0)
                                                {
                                                    if (BBCatID > 0)
                                                    {
                                                        TotalChunckTransferCount++;
                                                        if (BBCatIDStatus == 1)
                                                        {
                                                            if (TotalChunckCount == TotalChunckTransferCount)
                                                            {
                                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, IsPluginExist);
                                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, IsPluginExist);
                                                            }
                                                            else
                                                            {
                                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, IsPluginExist);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, IsPluginExist);
                                                        }
                                                    }
                                                }
                                            }
                                            // The explicit Dispose is wrapped so that a failure
                                            // during disposal is logged without marking the
                                            // already inserted row as failed.
                                            try
                                            {
                                                command.Dispose();
                                            }
                                            catch (Exception exCatSql)
                                            {
                                                if (exCatSql.Message.ToString().ToLower().Contains("system resource exceeded") || exCatSql.Message.ToString().ToLower().Contains("unspecified error") || exCatSql.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                                {
                                                    sTrans_DBError = exCatSql.Message.ToString();
                                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                                }
                                                WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL(command.Dispose)). Exx -- " + exCatSql.Message.ToString(), 0, 1);
                                            }
                                        }
                                        catch (Exception exCatSql)
                                        {
                                            // A failure anywhere in building, executing or
                                            // recording this row lands here. Only the three known
                                            // message fragments are recorded for the session.
                                            if (exCatSql.Message.ToString().ToLower().Contains("system resource exceeded") || exCatSql.Message.ToString().ToLower().Contains("unspecified error") || exCatSql.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                            {
                                                sTrans_DBError = exCatSql.Message.ToString();
                                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                                            }
                                            // Logs the message, both masked connection strings and
                                            // the query text, enough to reproduce the failing
                                            // statement.
                                            WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()). Ex -- " + exCatSql.Message.ToString(), 0, 1);
                                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Trans ConnString : " + HideConnStringPassword(sTransConnectionString), 0, 1);
                                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Batch ConnString : " + HideConnStringPassword(sBatchConnString), 0, 1);
                                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Query : " + strQuery, 0, 1);
                                            // The row is kept in the batch store because the
                                            // delete below only runs while this flag is true.
                                            bRowInserted = false;
                                        }
                                    }
                                }
                                // Closed after every row, whatever the insert result, so that the
                                // next pass can call Open again on the same object.
                                try
                                {
                                    transCn.Close();
                                }
                                catch(Exception exCatSql3)
                                {
                                    // A failure on Close is recorded and logged, but it does not
                                    // change bRowInserted, so the batch-store delete still runs
                                    // for a row that was inserted.
                                    if (exCatSql3.Message.ToString().ToLower().Contains("system resource exceeded") || exCatSql3.Message.ToString().ToLower().Contains("unspecified error") || exCatSql3.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = exCatSql3.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL(con.Close)). Exx -- " + exCatSql3.Message.ToString(), 0, 1);
                                }
                                try
                                {
                                    // catID is updated after each row, so when the loop ends it
                                    // holds the value from the last pass.
                                    if (bSplit)
                                        catID = lngCatalogID;
                                }
                                catch (Exception) { }
                                //Final Delete CatalogTemp data from Batch DB                                    
                                if (bRowInserted && !DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dt.Rows[i1]["ID"].ToString())))
                                {
                                    // If the first delete reports false, it is tried once more
                                    // with the same ID, and the result of that second try is not
                                    // checked. An ID that cannot be converted throws and goes to
                                    // the outer catch.
                                    DeleteCatalogTempforTranspBatch_MDB(sBatchConnString, Convert.ToInt32(dt.Rows[i1]["ID"].ToString()));
                                }
                            }
                            // Disposal failures are recorded for the session only when they match
                            // the known fragments. Nothing is logged and the result is still true.
                            try
                            {
                                dt.Dispose();
                            }
                            catch (Exception exCatSql4)
                            {
                                if (exCatSql4.Message.ToString().ToLower().Contains("system resource exceeded") || exCatSql4.Message.ToString().ToLower().Contains("unspecified error") || exCatSql4.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = exCatSql4.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                            }
                            // Closes the timing log before the success return.
                            if (strNpLog == "DB" || strNpLog == "DB-Trans")
                            {
                                swTransDB.Stop();
                                string strTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strTransDB, 0, 0);
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.", 0, 0);
                                WriteLogFile(" ", 0, 0);
                            }
                            // True means the table had rows to process, not that every row was
                            // inserted. Failed rows stay in the batch store.
                            return true;
                        }
                        // Reached when the table exists but has no rows. The timing log is closed
                        // before returning false.
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            string strTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strTransDB, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.", 0, 0);
                            WriteLogFile(" ", 0, 0);
                        }
                        return false;
                    }
                    // Reached when the reader returned null. The timing log is closed before
                    // returning false.
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string strTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strTransDB, 0, 0);
                        WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return false;                                        
                }                
            }
            catch (Exception exCatSql6)
            {
                // Catches failures outside the row-level catches, such as a connection that cannot
                // open or a missing column. The method then returns false and skips any rows not
                // yet handled.
                if (exCatSql6.Message.ToString().ToLower().Contains("system resource exceeded") || exCatSql6.Message.ToString().ToLower().Contains("unspecified error") || exCatSql6.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = exCatSql6.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(InsertPrimaryCatalogforTransBatch_SQL()).. Ex -- " + exCatSql6.Message.ToString(), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Trans ConnString : " + HideConnStringPassword(sTransConnectionString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> Batch ConnString : " + HideConnStringPassword(sBatchConnString), 0, 1);
            }
            // Closes the timing log after the outer catch, so failed calls are timed as well.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                swTransDB.Stop();
                string strTransDB = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => swTransDB : " + strTransDB, 0, 0);
                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() => End.", 0, 0);
                WriteLogFile(" ", 0, 0);
            }
            // Reached only through the outer catch, because every other path returns earlier.
            return false;
        }

        /// <summary>
        /// Returns the connection string with the value of every password-like key replaced by
        /// "*****", for use in log entries. Null or empty input comes back unchanged, and a string
        /// that cannot be parsed is replaced entirely by a fixed placeholder.
        /// </summary>
        private static string HideConnStringPassword(string sConnString)
        {
            if (String.IsNullOrEmpty(sConnString))
                return sConnString;
            try
            {
                // DbConnectionStringBuilder parses generic key=value pairs, so this works for
                // connection strings of any provider and not only for SqlConnection.
                System.Data.Common.DbConnectionStringBuilder connBuilder = new System.Data.Common.DbConnectionStringBuilder();
                connBuilder.ConnectionString = sConnString;
                List<string> lstSecretKeys = new List<string>();
                foreach (string sKey in connBuilder.Keys)
                {
                    // Matching ignores case. Any key that contains "password", such as "Password",
                    // is masked, and "pwd" is masked only on an exact match.
                    if (sKey.ToLower().Contains("password") || sKey.ToLower() == "pwd")
                        lstSecretKeys.Add(sKey);
                }
                // Keys are gathered in a first pass and replaced in a second, so the builder is
                // not changed while its key collection is being enumerated.
                foreach (string sKey in lstSecretKeys)
                    connBuilder[sKey] = "*****";
                return connBuilder.ConnectionString;
            }
            catch (Exception)
            {
                // Setting ConnectionString throws on malformed input. Returning a placeholder in
                // that case keeps the raw string, and any password in it, out of the log.
                return "(connection string hidden)";
            }
        }
    }
}
