/*
 * Inserts one row of the shared transfer DataTable (objDTtransfer, picked by the count index) into
 * the Catalog table of a SQL Server database. It uses the Catalog_Insert_SP stored procedure when
 * IsSPInsert is set, and otherwise a parameterized INSERT built at run time. The procedure path
 * replaces blank cells with string defaults, while the INSERT path parses most numeric cells on
 * the client and passes several text cells through unchanged. A positive BBCatID triggers
 * SelectFromBBCatalog before execution and UpdateToBBCatalog after a successful insert, using
 * chunk counters held in instance fields. With bSplit set, the new Catalog identity is copied into
 * the catID field, and connection strings pass through MaskConnectionString before they are
 * logged.
 */
using System;
using System.Data;
using System.IO;
using System.Timers;
using Delimon.Win32.IO;
using System.Security.Cryptography;

using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Xml.XPath;
using System.Windows;
using Dart.PowerTCP.Ftp;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security;

namespace VelreVel
{
    /// <summary>
    /// Class for RB Transfer Service Operation Methods library
    /// </summary>
    public partial class TransferLibrary
    {
        #region Private Methods

        /// <summary>
        /// To insert Primary Catalog for File Job Transfer(with SQL)
        /// </summary>
        /// <returns>True | False</returns>
        private bool InsertPrimaryCatalogforServerTransfer_SQL(string sTransConnectionString, int count)
        {
            // Raised when the row's Plugin cell is nonblank, in either path, and passed to every
            // UpdateToBBCatalog call made after the insert.
            bool IsPluginExist = false;
            // Local holder for the new Catalog identity. It shadows the catID field, which is why
            // the end of the method assigns this.catID explicitly. It stays 0 unless bSplit is set
            // and the identity could be read.
            long catID = 0;
            // Output parameter for the procedure's @ID. It is created up front but added to a
            // command only in the procedure path. It has Size 8 and no explicit type, and its
            // Value is read after execution only when bSplit is set.
            SqlParameter CatID = new SqlParameter();
            // Row count from ExecuteNonQuery in the procedure path. ADO.NET returns -1 when the
            // batch reports no row count, and -1 still passes the nonzero test that gates the
            // BBCatalog update below.
            Int64 returnedValue = 0;
            // strNpLog selects the logging style. "DB" and "DB-Trans" time the call with the
            // shared swTransDB stopwatch, while "True" and "Trans" write call and query traces.
            // The two sets share no value, so one call gets either timing or tracing, never both.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL() => Begin.", 0, 0);
                // Restart zeroes and starts the stopwatch shared by the class, so the elapsed time
                // logged at the end covers this call only. The inner catch blocks return false
                // without stopping it or writing the End line. Only the normal exits and the outer
                // catch do that.
                swTransDB.Restart();
            }
            // In tracing mode the call and its connection string are logged at level 1. The timing
            // mode above logs at level 0.
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling InsertPrimaryCatalogforServerTransfer_SQL().", 0, 1);
                // Only the masked form reaches the log: MaskConnectionString replaces the value of
                // any password or pwd key with asterisks.
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> sTransConnectionString : " + MaskConnectionString(sTransConnectionString), 0, 1);
            }

            // Declared outside the try so the outer catch can log the INSERT text. It stays empty
            // in the procedure path, and whenever the failure happens before the INSERT text is
            // built.
            string sQuery = "";
            SqlCommand objCommand;
            // Directory part of the row's FileName, used only to derive FileIndex.
            string sDirName;
            // Parsed LPathID. It is forced to 0 when the cell is blank, zero, negative or
            // unparsable, and any positive value forces FileIndex to 0.
            int iLPathID;
            // Scratch value for the name that BMR transfers build from StoreName.
            string sStore;

            // Failures outside the inner handlers land in the outer catch. Examples are an invalid
            // connection string, a failed Open, or a bad row index or column name met while the
            // INSERT text is built. That catch logs, stops the stopwatch and returns false.
            try
            {
                // The using block disposes the connection on every exit, including the early false
                // returns from the inner catch blocks. The explicit Close and Dispose further down
                // run only on success, and a second Dispose of a SqlConnection has no further
                // effect.
                using (SqlConnection objTransconnection = new SqlConnection(sTransConnectionString))
                {
                    ////Added 'if' condition to check if table has row and then to add row
                    if (objDTtransfer != null && objDTtransfer.Rows.Count > 0)
                    {
                        //To add row 
                        objTransconnection.Open();
                        // IsSPInsert picks the path. The procedure path passes nearly every value
                        // as a string, with a default for blanks, and leaves type conversion to
                        // the server. The INSERT path converts most numbers on the client, so a
                        // non-numeric cell there fails the whole call. The count index is never
                        // checked against Rows.Count: an index past the end throws, and the method
                        // returns false.
                        if (IsSPInsert)
                        {
                            // The whole procedure path runs inside this try. Any conversion error,
                            // missing column or server error ends in the catch below with a false
                            // return, and the enclosing using releases the connection.
                            try
                            {
                                // Logged at level 3 whatever strNpLog holds, unlike the
                                // mode-dependent logging above.
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() - Stored Procedure - Start", 3, 1);

                                // The procedure name is fixed. Its parameter names carry an "@_"
                                // prefix, unlike the "@" names of the INSERT path.
                                objCommand = new SqlCommand("Catalog_Insert_SP", objTransconnection);
                                objCommand.CommandType = CommandType.StoredProcedure;
                                // intCommandTimeOut is a shared setting. The INSERT path applies
                                // the same value inside its lock.
                                objCommand.CommandTimeout = intCommandTimeOut;

                                // "@ID" is filled by the procedure on return. Its value is used
                                // only for split transfers, where it becomes catID.
                                CatID.ParameterName = "@ID";
                                CatID.Size = 8;
                                CatID.Direction = ParameterDirection.Output;
                                objCommand.Parameters.Add(CatID);

                                // A DataRow cell holding DBNull becomes "" through ToString, so
                                // each IsNullOrEmpty test below treats null and blank alike. A
                                // column name the table lacks throws ArgumentException instead,
                                // which fails the call.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["DateStamp"].ToString()))
                                {
                                    // A blank DateStamp becomes the current local time. It is
                                    // formatted and parsed back with the invariant culture, so the
                                    // parameter is a DateTime cut to whole seconds.
                                    objCommand.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture));
                                }
                                else
                                {
                                    // A present DateStamp is parsed with the current culture and
                                    // sent as a formatted string, not a DateTime. The slash
                                    // separator and the AM/PM designator also come from the
                                    // current culture. A cell that cannot be parsed throws
                                    // FormatException and fails the call.
                                    objCommand.Parameters.AddWithValue("@_DateStamp", Convert.ToDateTime(objDTtransfer.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                }

                                // SetNameID is sent as a string, "0" when blank. The INSERT path
                                // converts it to Int32 instead.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["SetNameID"].ToString()))
                                {
                                    // Blank numeric cells in this path get string defaults such as
                                    // "0", and the server converts them to whatever types the
                                    // procedure declares.
                                    objCommand.Parameters.AddWithValue("@_SetNameID", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_SetNameID", objDTtransfer.Rows[count]["SetNameID"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Extension"].ToString()))
                                {
                                    // A blank Extension is sent as "001". BBExtension below still
                                    // takes the raw cell, which may be empty.
                                    objCommand.Parameters.AddWithValue("@_Extension", "001");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_Extension", objDTtransfer.Rows[count]["Extension"].ToString());
                                }

                                // BBExtension is an instance field passed to UpdateToBBCatalog
                                // after the insert. It is set before execution so it reflects this
                                // row.
                                BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();

                                // @_File is decided in this order. A blank File stays blank even
                                // for BMR. A BMR transfer replaces a nonblank File with a name
                                // built from StoreName. Otherwise the cell is passed as it is.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["File"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_File", "");
                                }
                                else if (isBMR)
                                {
                                    // Takes the first two characters of StoreName and turns an
                                    // underscore into ":.VHD". A StoreName starting "C_" gives
                                    // "C:.VHD", while one starting "AB" gives "AB" unchanged. A
                                    // StoreName shorter than two characters makes Substring throw,
                                    // which fails the call.
                                    sStore = objDTtransfer.Rows[count]["StoreName"].ToString();
                                    sStore = sStore.Substring(0, 2);
                                    if (sStore.Contains("_"))
                                    {
                                        sStore = sStore.Replace("_", ":.VHD");
                                    }
                                    objCommand.Parameters.AddWithValue("@_File", sStore);
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_File", objDTtransfer.Rows[count]["File"].ToString());
                                }

                                // Restore is always sent as "0"; no Restore cell of the row is
                                // read.
                                objCommand.Parameters.AddWithValue("@_Restore", "0");

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Status"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_Status", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_Status", objDTtransfer.Rows[count]["Status"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Attributes"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_Attributes", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());
                                }

                                // @_Filename tests its cases in this order: blank, then BMR, then
                                // the plugin literal. A BMR row therefore never uses ExchFileName
                                // in this path, whereas the INSERT path tests the plugin before
                                // BMR.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Filename"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_Filename", "");
                                }
                                else if (isBMR)
                                {
                                    // Same derivation as @_File but with a lower-case suffix: a
                                    // StoreName starting "C_" yields "C:.vhd".
                                    sStore = objDTtransfer.Rows[count]["StoreName"].ToString();
                                    sStore = sStore.Substring(0, 2);
                                    if (sStore.Contains("_"))
                                    {
                                        sStore = sStore.Replace("_", ":.vhd");
                                    }
                                    objCommand.Parameters.AddWithValue("@_Filename", sStore);
                                }
                                else if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) && objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                {
                                    // For rows whose Plugin equals the literal tested above, a
                                    // nonblank ExchFileName takes the place of Filename. When
                                    // ExchFileName is blank, Filename is used as for any other
                                    // row.
                                    if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                    {
                                        objCommand.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                    }
                                    else
                                    {
                                        objCommand.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                    }
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                }

                                // StoreMethod, like the size and result cells that follow, is sent
                                // as a string, with "0" for a blank.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["StoreMethod"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_StoreMethod", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_StoreMethod", objDTtransfer.Rows[count]["StoreMethod"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["StoreName"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_StoreName", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());
                                }
                                
                                // LongPathID is sent only by the procedure path; the INSERT
                                // statement has no column for it.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["LongPathID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_LongPathID", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_LongPathID", objDTtransfer.Rows[count]["LongPathID"].ToString());
                                }

                                // OrigSize stays a string here, so no client-side range check
                                // applies. The INSERT path parses sizes as Int64.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OrigSize"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_OrigSize", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_OrigSize", objDTtransfer.Rows[count]["OrigSize"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PrepSize"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_PrepSize", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_PrepSize", objDTtransfer.Rows[count]["PrepSize"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PrepResult"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_PrepResult", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_PrepResult", objDTtransfer.Rows[count]["PrepResult"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["TrfResult"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_TrfResult", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_TrfResult", objDTtransfer.Rows[count]["TrfResult"].ToString());
                                }

                                // A blank EncryptMethod defaults to "1" here, while the INSERT
                                // path sends 0 for the same blank cell.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["EncryptMethod"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_EncryptMethod", "1");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_EncryptMethod", objDTtransfer.Rows[count]["EncryptMethod"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["SubFolder"].ToString()))
                                {
                                    // A blank SubFolder defaults to "/001" here. The INSERT path
                                    // passes SubFolder unchanged, blanks included.
                                    objCommand.Parameters.AddWithValue("@_SubFolder", "/001");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());
                                }

                                // Patch defaults to "0". PatchName below is always sent, as ""
                                // when blank, whereas the INSERT path leaves PatchName out of the
                                // statement entirely when it is blank.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Patch"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_Patch", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_Patch", objDTtransfer.Rows[count]["Patch"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_PatchName", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());
                                }
                                
                                // FullPFolder falls back to "", while the INSERT path sends the
                                // raw cell.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["FullPFolder"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_FullPFolder", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());
                                }
                                
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_Plugin", "");
                                }
                                else
                                {
                                    // The only place the procedure path raises IsPluginExist. The
                                    // flag is read later by the BBCatalog updates.
                                    IsPluginExist = true;
                                    objCommand.Parameters.AddWithValue("@_Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BackupLocation"].ToString()))
                                {
                                    // A blank BackupLocation defaults to "1000". The INSERT path
                                    // sends the raw cell.
                                    objCommand.Parameters.AddWithValue("@_BackupLocation", "1000");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());
                                }
                                
                                // DependentFolder and DependentSN both fall back to "".
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["DependentFolder"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_DependentFolder", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["DependentSN"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_DependentSN", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["ModifiedDate"].ToString()))
                                {
                                    // A blank ModifiedDate becomes the current time as a DateTime.
                                    // Unlike DateStamp, this round trip uses the current culture
                                    // for both the formatting and the parsing.
                                    objCommand.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(System.DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt")));
                                }
                                else
                                {
                                    // A present ModifiedDate is sent as a formatted string. An
                                    // unparsable cell throws and fails the call.
                                    objCommand.Parameters.AddWithValue("@_ModifiedDate", Convert.ToDateTime(objDTtransfer.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchResult"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_PatchResult", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_PatchResult", objDTtransfer.Rows[count]["PatchResult"].ToString());
                                }

                                // LPathID is sent as given. It is parsed again below, only to
                                // choose FileIndex.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["LPathID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_LPathID", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_LPathID", objDTtransfer.Rows[count]["LPathID"].ToString());
                                }

                                // PartialPurge falls back to "0"; the INSERT path sends the raw
                                // cell.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["PartialPurge"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_PartialPurge", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["ProcessStage"].ToString()))
                                {
                                    // A blank ProcessStage defaults to "4". The INSERT path has no
                                    // such default.
                                    objCommand.Parameters.AddWithValue("@_ProcessStage", "4");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());
                                }
                                
                                /* Folder original name & modified folder name mapping. */
                                
                                iLPathID = 0;
                                // FileIndex rule: 0 when LPathID is positive, and 2 when the file
                                // sits directly in a drive root, whose directory name has three
                                // characters. Otherwise it is the length of the directory name.
                                // For example, "C:\Data\a.txt" has the directory "C:\Data" and
                                // gives "7", while "C:\a.txt" has the directory "C:\" and gives
                                // "2".
                                try
                                {
                                    // The cell is read as "FileName" while other lookups use
                                    // "Filename". DataTable column lookup falls back to a
                                    // case-insensitive match, so both reach the same column as
                                    // long as only one spelling exists. A blank or invalid path
                                    // makes the FileInfo constructor throw, which lands in the
                                    // catch with FileIndex 0.
                                    System.IO.FileInfo objFileInfo = new System.IO.FileInfo(objDTtransfer.Rows[count]["FileName"].ToString());
                                    sDirName = objFileInfo.DirectoryName;
                                    // A non-numeric LPathID throws here and the catch sends
                                    // FileIndex "0". Zero and negative values are treated as
                                    // absent.
                                    if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                    {
                                        iLPathID = 0;
                                    }
                                    else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0)
                                    {
                                        iLPathID = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                    }
                                    else
                                    {
                                        iLPathID = 0;
                                    }

                                    if (iLPathID > 0)
                                    {
                                        objCommand.Parameters.AddWithValue("@_FileIndex", "0");
                                    }
                                    else if (sDirName.Trim().Length == 3)
                                    {
                                        objCommand.Parameters.AddWithValue("@_FileIndex", "2");
                                    }
                                    else
                                    {
                                        // Uses the untrimmed directory length, although the
                                        // drive-root test trims. The INSERT path trims in both
                                        // places.
                                        objCommand.Parameters.AddWithValue("@_FileIndex", Convert.ToString(sDirName.Length));
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any failure in the block above sends FileIndex "0". The
                                    // parameter is added as the block's last step, so it is never
                                    // added twice.
                                    iLPathID = 0;
                                    objCommand.Parameters.AddWithValue("@_FileIndex", "0");
                                }

                                // strVersion is a shared field. When it is blank, the fixed
                                // literal below is sent instead; the INSERT path has no such
                                // fallback.
                                if (string.IsNullOrEmpty(strVersion))
                                {
                                    objCommand.Parameters.AddWithValue("@_FileVersion", "11.17.007");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_FileVersion", strVersion);
                                }

                                // A nonblank Split cell must read "True" or "False", in any letter
                                // case, for Convert.ToBoolean. A value such as "1" throws
                                // FormatException and fails the call. A blank cell sends the
                                // string "0".
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_Split", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_Split", Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BitBackupModule"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_BitBackupModule", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_BitBackupModule", objDTtransfer.Rows[count]["BitBackupModule"].ToString());
                                }

                                // SplitCount is compared to "" and converted to Int32 on the
                                // client even in this path. A non-numeric or out-of-range value
                                // therefore fails the call.
                                if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                {
                                    objCommand.Parameters.AddWithValue("@_SplitCount", 0);
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));
                                }

                                // A blank CloudBackupLocation is replaced by the fixed zero-filled
                                // string below.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["CloudBackupLocation"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_CloudBackupLocation", "000000000000000000000000000000");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());
                                }

                                // S3ID, ODID and GDID each default to "0" and stay strings in this
                                // path. The INSERT path converts them to Int32.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["S3ID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_S3ID", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_S3ID", objDTtransfer.Rows[count]["S3ID"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["ODID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_ODID", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_ODID", objDTtransfer.Rows[count]["ODID"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["GDID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_GDID", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_GDID", objDTtransfer.Rows[count]["GDID"].ToString());
                                }

                                // The two drive file ID cells default to "".
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["OneDriveFileID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_OneDriveFileID", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());
                                }

                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_GoogleDriveFileID", "");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());
                                }

                                ////Added for BBCatalog
                                BBCatID = 0;
                                // These instance fields are cleared for every row, so a row
                                // without a BBCatID carries over no counts or names from an
                                // earlier call. UpdateToBBCatalog receives them after execution.
                                TotalChunckCount = 0;
                                TotalChunckTransferCount = 0;
                                BBOrigName = "";

                                // The parameter is the string form of BBCatID, "0" when blank.
                                if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                {
                                    objCommand.Parameters.AddWithValue("@_BBCatID", "0");
                                }
                                else
                                {
                                    objCommand.Parameters.AddWithValue("@_BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());
                                }

                                // BBCatID is parsed from the raw cell. DBNull gives 0, and any
                                // other value goes through Convert.ToInt64, so an empty string (as
                                // opposed to DBNull) or a non-numeric value throws and fails the
                                // call. Only a positive ID leads to the BBCatalog lookup and
                                // update.
                                BBCatID = objDTtransfer.Rows[count]["BBCatID"] == DBNull.Value ? 0 : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]);
                                if (BBCatID > 0)
                                {
                                    ////Select from BBCatalog to get TotalChunckLoopCount, TotalChunckTransferCount, OriginalName(Path)
                                    SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                }

                                // The BBCatalog lookup above is given the connection string, not
                                // this open connection, and runs before the insert.
                                returnedValue = objCommand.ExecuteNonQuery();

                                //If BBCatalog ID exist, update the same
                                if (returnedValue != 0 && BBCatID > 0)
                                {
                                    // The insert counts as one more transferred chunk. When
                                    // BBCatIDStatus is 1 and the count reaches TotalChunckCount,
                                    // UpdateToBBCatalog runs twice; otherwise it runs once with
                                    // both flags false. For example, if TotalChunckCount is 3 and
                                    // the transfer count stood at 2, it becomes 3 and both calls
                                    // are made.
                                    TotalChunckTransferCount++;
                                    if (BBCatIDStatus == 1)
                                    {
                                        if (TotalChunckCount == TotalChunckTransferCount)
                                        {
                                            ////For Processing
                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, true, sTransConnectionString, IsPluginExist);
                                            // Both calls pass identical counts, name and
                                            // extension. They differ only in the two flags,
                                            // (false, true) first and then (true, false).
                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, true, false, sTransConnectionString, IsPluginExist);
                                        }
                                        else
                                        {
                                            // Status 1 with chunks still outstanding: a single
                                            // update carrying the current counts.
                                            UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, IsPluginExist);
                                        }
                                    }
                                    else
                                    {
                                        ////Both will be updated during InsertBBCatalog insertion
                                        UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, IsPluginExist);
                                    }
                                }

                                // The procedure's @ID output is read only for split transfers. A
                                // DBNull or unconvertible value is swallowed, and catID stays 0.
                                if (bSplit)
                                {
                                    try
                                    {
                                        catID = Convert.ToInt64(CatID.Value);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                // Logged at level 3 with the row count. The command is disposed
                                // explicitly only on this successful path; on failure the
                                // connection's using releases the resources.
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() - Stored Procedure - Result: " + returnedValue, 3, 1);
                                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() - Stored Procedure - End", 3, 1);
                                objCommand.Dispose();
                            }
                            catch (Exception ex)
                            {
                                // Only messages containing one of these three phrases, compared in
                                // lower case, are stored in sTrans_DBError and written to the
                                // session information through WriteBackupErrorinSessioninfo.
                                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                {
                                    sTrans_DBError = ex.Message.ToString();
                                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                                }
                                // Every procedure-path failure is logged with its message at level
                                // 0, whether or not it matched the phrases above.
                                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()) Stored Procedure SQL Ex: " + ex.Message.ToString(), 0, 0);
                                // Returning here skips the explicit Close, the catID copy and the
                                // timing log. The using still disposes the connection.
                                return false;
                            }
                        }
                        else
                        {

                            // The column list is assembled in parts: the PatchName and Plugin
                            // columns appear only when the row has a value for them. The same two
                            // conditions guard the VALUES placeholders and the AddWithValue calls
                            // below, which keeps columns, placeholders and parameters aligned.
                            // Changing one condition without the others breaks the statement. Only
                            // column names are concatenated; every value travels as a parameter.
                            sQuery = "INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename], [StoreMethod], [StoreName], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod], [SubFolder], [Patch], ";
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            {
                                sQuery += "[PatchName], ";
                            }
                            sQuery += "[FullPFolder], ";
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            {
                                // The INSERT path raises IsPluginExist here, before execution.
                                IsPluginExist = true;
                                sQuery += "[Plugin], ";
                            }
                            // LongPathID does not appear in this list, unlike the procedure path.
                            sQuery += "[BackupLocation], [DependentFolder], [DependentSN], [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split], [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [OneDriveFileID], [GoogleDriveFileID], [BBCatID])";
                            sQuery += " Values (@DateStamp, @SetNameID, @Extension, @File, @Restore, @Status, @Attributes, @Filename, @StoreMethod, @StoreName, @OrigSize, @PrepSize, @PrepResult, @TrfResult, @EncryptMethod, @SubFolder, @Patch, ";
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                            {
                                sQuery += "@PatchName, ";
                            }
                            sQuery += "@FullPFolder, ";
                            if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                            {
                                sQuery += "@Plugin, ";
                            }
                            // For split transfers the batch appends SELECT SCOPE_IDENTITY(), which
                            // returns the identity generated by this INSERT in the same scope. The
                            // new Catalog ID therefore comes back from ExecuteScalar without a
                            // second round trip.
                            if (bSplit)
                            {
                                sQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID);SELECT SCOPE_IDENTITY();";
                            }
                            else
                            {
                                sQuery += "@BackupLocation, @DependentFolder, @DependentSN, @ModifiedDate, @PatchResult, @LPathID, @PartialPurge, @ProcessStage, @FileIndex, @FileVersion, @Split, @BitBackupModule, @SplitCount, @CloudBackupLocation, @S3ID, @ODID, @GDID, @OneDriveFileID, @GoogleDriveFileID, @BBCatID)";
                            }
                            if (strNpLog == "True" || strNpLog == "Trans")
                            {
                                // The trace is written under the
                                // InsertPrimaryCatalogforTransBatch_SQL label, so search the log
                                // for that text when tracing this method.
                                WriteLogFile("InsertPrimaryCatalogforTransBatch_SQL() --> query : " + sQuery, 0, 1);
                            }
                            // The using disposes the command on every exit. The explicit Dispose
                            // below runs only after success.
                            using (SqlCommand command = new SqlCommand(sQuery, objTransconnection))
                            {

                                // Errors from conversion, parameter binding or execution are
                                // caught below. They are logged with the query text and the masked
                                // connection string, and the method returns false.
                                try
                                {

                                    // DateStamp has no default in this path: a blank or unparsable
                                    // cell throws FormatException and fails the insert. A valid
                                    // value is sent as a string formatted under the current
                                    // culture.
                                    command.Parameters.AddWithValue("@DateStamp", Convert.ToDateTime(objDTtransfer.Rows[count]["DateStamp"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));
                                    // Numeric cells here are compared to "" and otherwise
                                    // converted with Convert.ToInt32, so blank cells become the
                                    // integer 0. A non-numeric cell, or one above 2,147,483,647,
                                    // throws and fails the insert.
                                    if (objDTtransfer.Rows[count]["SetNameID"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@SetNameID", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@SetNameID", Convert.ToInt32(objDTtransfer.Rows[count]["SetNameID"].ToString()));
                                    }

                                    // Extension passes through with no "001" default, and
                                    // BBExtension takes the same raw value.
                                    command.Parameters.AddWithValue("@Extension", objDTtransfer.Rows[count]["Extension"].ToString());
                                    BBExtension = objDTtransfer.Rows[count]["Extension"].ToString();

                                    // Here BMR replaces File without first checking whether File
                                    // is blank. It uses the same two-character StoreName rule with
                                    // an upper-case ".VHD" suffix.
                                    if (isBMR)
                                    {
                                        sStore = objDTtransfer.Rows[count]["StoreName"].ToString();
                                        sStore = sStore.Substring(0, 2);
                                        if (sStore.Contains("_"))
                                        {
                                            sStore = sStore.Replace("_", ":.VHD");
                                        }

                                        command.Parameters.AddWithValue("@File", sStore);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@File", objDTtransfer.Rows[count]["File"].ToString());
                                    }

                                    // Restore is always the integer 0.
                                    command.Parameters.AddWithValue("@Restore", 0);

                                    // Status is converted to Int32, with a blank becoming 0.
                                    if (objDTtransfer.Rows[count]["Status"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@Status", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Status", Convert.ToInt32(objDTtransfer.Rows[count]["Status"].ToString()));
                                    }

                                    // Attributes passes through unchanged, blanks included.
                                    command.Parameters.AddWithValue("@Attributes", objDTtransfer.Rows[count]["Attributes"].ToString());

                                    // In this path the plugin literal is tested before BMR. A BMR
                                    // row with that plugin therefore takes ExchFileName or
                                    // Filename rather than the name built from StoreName.
                                    if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()) && objDTtransfer.Rows[count]["Plugin"].ToString() == "Exchange Server")
                                    {
                                        if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["ExchFileName"].ToString()))
                                        {
                                            command.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["ExchFileName"].ToString());
                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                        }
                                    }
                                    else if (isBMR)
                                    {
                                        // Same two-character StoreName rule as for File, with a
                                        // lower-case ".vhd" suffix.
                                        sStore = objDTtransfer.Rows[count]["StoreName"].ToString();
                                        sStore = sStore.Substring(0, 2);
                                        if (sStore.Contains("_"))
                                        {
                                            sStore = sStore.Replace("_", ":.vhd");
                                        }

                                        command.Parameters.AddWithValue("@Filename", sStore);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Filename", objDTtransfer.Rows[count]["Filename"].ToString());
                                    }

                                    // StoreMethod is converted to Int32, blank as 0.
                                    if (objDTtransfer.Rows[count]["StoreMethod"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@StoreMethod", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@StoreMethod", Convert.ToInt32(objDTtransfer.Rows[count]["StoreMethod"].ToString()));
                                    }

                                    // StoreName is passed as it is, blank included.
                                    command.Parameters.AddWithValue("@StoreName", objDTtransfer.Rows[count]["StoreName"].ToString());

                                    if (objDTtransfer.Rows[count]["OrigSize"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@OrigSize", 0);
                                    }
                                    else
                                    {
                                        // The two sizes are parsed as Int64, so values beyond the
                                        // Int32 range are accepted here. The other numeric cells
                                        // in this path are Int32.
                                        command.Parameters.AddWithValue("@OrigSize", Convert.ToInt64(objDTtransfer.Rows[count]["OrigSize"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["PrepSize"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@PrepSize", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@PrepSize", Convert.ToInt64(objDTtransfer.Rows[count]["PrepSize"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["PrepResult"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@PrepResult", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@PrepResult", Convert.ToInt32(objDTtransfer.Rows[count]["PrepResult"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["TrfResult"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@TrfResult", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@TrfResult", Convert.ToInt32(objDTtransfer.Rows[count]["TrfResult"].ToString()));
                                    }
                                    // A blank EncryptMethod becomes 0 here, not the "1" the
                                    // procedure path uses.
                                    if (objDTtransfer.Rows[count]["EncryptMethod"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@EncryptMethod", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@EncryptMethod", Convert.ToInt32(objDTtransfer.Rows[count]["EncryptMethod"].ToString()));
                                    }

                                    // SubFolder passes through unchanged, with no "/001" default.
                                    command.Parameters.AddWithValue("@SubFolder", objDTtransfer.Rows[count]["SubFolder"].ToString());

                                    // Patch is converted to Int32, blank as 0.
                                    if (objDTtransfer.Rows[count]["Patch"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@Patch", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Patch", Convert.ToInt32(objDTtransfer.Rows[count]["Patch"].ToString()));
                                    }

                                    // Added only when nonblank, matching the conditional
                                    // [PatchName] column and @PatchName placeholder above.
                                    if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["PatchName"].ToString()))
                                    {
                                        command.Parameters.AddWithValue("@PatchName", objDTtransfer.Rows[count]["PatchName"].ToString());
                                    }

                                    command.Parameters.AddWithValue("@FullPFolder", objDTtransfer.Rows[count]["FullPFolder"].ToString());
                                    // Same condition as the [Plugin] column and @Plugin
                                    // placeholder above.
                                    if (!string.IsNullOrEmpty(objDTtransfer.Rows[count]["Plugin"].ToString()))
                                    {
                                        command.Parameters.AddWithValue("@Plugin", objDTtransfer.Rows[count]["Plugin"].ToString());
                                    }
                                    // These text cells pass through unchanged, with no defaults.
                                    command.Parameters.AddWithValue("@BackupLocation", objDTtransfer.Rows[count]["BackupLocation"].ToString());
                                    command.Parameters.AddWithValue("@DependentFolder", objDTtransfer.Rows[count]["DependentFolder"].ToString());
                                    command.Parameters.AddWithValue("@DependentSN", objDTtransfer.Rows[count]["DependentSN"].ToString());
                                    // ModifiedDate must parse: a blank cell throws FormatException
                                    // here and fails the insert.
                                    command.Parameters.AddWithValue("@ModifiedDate", Convert.ToDateTime(objDTtransfer.Rows[count]["ModifiedDate"].ToString()).ToString("MM/dd/yyyy h:mm:ss tt"));

                                    // PatchResult and LPathID are converted to Int32, blanks as 0.
                                    if (objDTtransfer.Rows[count]["PatchResult"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@PatchResult", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@PatchResult", Convert.ToInt32(objDTtransfer.Rows[count]["PatchResult"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@LPathID", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@LPathID", Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()));
                                    }

                                    // PartialPurge and ProcessStage pass through as strings;
                                    // ProcessStage gets no "4" default in this path.
                                    command.Parameters.AddWithValue("@PartialPurge", objDTtransfer.Rows[count]["PartialPurge"].ToString());
                                    command.Parameters.AddWithValue("@ProcessStage", objDTtransfer.Rows[count]["ProcessStage"].ToString());
                                    // FileInfo is built outside the LPathID try, so a blank or
                                    // invalid FileName fails the whole insert here rather than
                                    // defaulting FileIndex.
                                    System.IO.FileInfo objFileInfo = new System.IO.FileInfo(objDTtransfer.Rows[count]["FileName"].ToString());
                                    sDirName = objFileInfo.DirectoryName;
                                    /* Folder original name & modified folder name mapping. */
                                    try
                                    {
                                        // A non-numeric LPathID is logged and treated as 0, and
                                        // zero or negative values also give 0.
                                        if (objDTtransfer.Rows[count]["LPathID"].ToString() == "")
                                        {
                                            iLPathID = 0;
                                        }
                                        else if (Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString()) > 0)
                                        {
                                            iLPathID = Convert.ToInt32(objDTtransfer.Rows[count]["LPathID"].ToString());
                                        }
                                        else
                                        {
                                            iLPathID = 0;
                                        }
                                    }
                                    catch (Exception exj)
                                    {
                                        WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(LPathID)). Ex -- " + exj.Message.ToString(), 0, 1);
                                        iLPathID = 0;
                                    }

                                    // Same FileIndex rule as the procedure path, but sent as
                                    // integers and using the trimmed directory length in both
                                    // tests. For "C:\Data\a.txt" the value is 7.
                                    if (iLPathID > 0)
                                    {
                                        command.Parameters.AddWithValue("@FileIndex", 0);
                                    }
                                    else if (sDirName.Trim().Length == 3)
                                    {
                                        command.Parameters.AddWithValue("@FileIndex", 2);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@FileIndex", sDirName.Trim().Length);
                                    }

                                    // strVersion is sent with no fallback literal.
                                    command.Parameters.AddWithValue("@FileVersion", strVersion);
                                    // Split accepts only text that Convert.ToBoolean understands;
                                    // a blank cell sends the string "0".
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["Split"].ToString()))
                                    {
                                        command.Parameters.AddWithValue("@Split", "0");
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@Split",  Convert.ToBoolean(objDTtransfer.Rows[count]["Split"].ToString()));
                                    }

                                    // BitBackupModule and SplitCount are converted to Int32,
                                    // blanks as 0.
                                    if (objDTtransfer.Rows[count]["BitBackupModule"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@BitBackupModule", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@BitBackupModule", Convert.ToInt32(objDTtransfer.Rows[count]["BitBackupModule"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["SplitCount"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@SplitCount", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@SplitCount", Convert.ToInt32(objDTtransfer.Rows[count]["SplitCount"].ToString()));
                                    }

                                    // CloudBackupLocation passes through with no default.
                                    command.Parameters.AddWithValue("@CloudBackupLocation", objDTtransfer.Rows[count]["CloudBackupLocation"].ToString());

                                    // S3ID, ODID and GDID are converted to Int32, blanks as 0.
                                    if (objDTtransfer.Rows[count]["S3ID"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@S3ID", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@S3ID", Convert.ToInt32(objDTtransfer.Rows[count]["S3ID"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["ODID"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@ODID", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@ODID", Convert.ToInt32(objDTtransfer.Rows[count]["ODID"].ToString()));
                                    }

                                    if (objDTtransfer.Rows[count]["GDID"].ToString() == "")
                                    {
                                        command.Parameters.AddWithValue("@GDID", 0);
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@GDID", Convert.ToInt32(objDTtransfer.Rows[count]["GDID"].ToString()));
                                    }

                                    // The two drive file ID cells pass through unchanged.
                                    command.Parameters.AddWithValue("@OneDriveFileID", objDTtransfer.Rows[count]["OneDriveFileID"].ToString());
                                    command.Parameters.AddWithValue("@GoogleDriveFileID", objDTtransfer.Rows[count]["GoogleDriveFileID"].ToString());

                                    ////Added for BBCatalog
                                    if (string.IsNullOrEmpty(objDTtransfer.Rows[count]["BBCatID"].ToString()))
                                    {
                                        // BBCatID is sent as a string, "0" when blank.
                                        command.Parameters.AddWithValue("@BBCatID", "0");
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue("@BBCatID", objDTtransfer.Rows[count]["BBCatID"].ToString());
                                    }

                                    // As in the procedure path, the BBCatalog fields are cleared
                                    // and then, for a positive BBCatID, loaded by
                                    // SelectFromBBCatalog. All of this happens before the lock
                                    // below is taken.
                                    BBCatID = 0;
                                    TotalChunckCount = 0;
                                    TotalChunckTransferCount = 0;
                                    BBOrigName = "";

                                    // DBNull gives 0. An empty string or a non-numeric cell makes
                                    // Convert.ToInt64 throw and fails the insert.
                                    BBCatID = objDTtransfer.Rows[count]["BBCatID"] == DBNull.Value ? 0 : Convert.ToInt64(objDTtransfer.Rows[count]["BBCatID"]);
                                    if (BBCatID > 0)
                                    {
                                        ////Select from BBCatalog to get TotalChunckLoopCount, TotalChunckTransferCount, OriginalName(Path)
                                        SelectFromBBCatalog(BBCatID, sTransConnectionString);
                                    }

                                    // Rows affected, or 1 when a split insert returned a positive
                                    // identity.
                                    int iRowsAffect = 0;

                                    // The lock on this instance serialises execution and the chunk
                                    // counter update among threads that share the object. The
                                    // procedure path takes no lock.
                                    lock (this)
                                    {
                                        ////To set longer insert query execution timeout 
                                        command.CommandTimeout = intCommandTimeOut;

                                        if (bSplit)
                                        {
                                            // ExecuteScalar returns the SCOPE_IDENTITY value as a
                                            // decimal, and Convert.ToInt64 turns it into catID.
                                            // Any positive ID counts as one inserted row.
                                            catID = Convert.ToInt64(command.ExecuteScalar());
                                            iRowsAffect = catID > 0 ? 1 : 0;
                                        }
                                        else
                                        {
                                            // Non-split inserts report the affected row count,
                                            // normally 1.
                                            iRowsAffect = command.ExecuteNonQuery();
                                        }

                                        //If BBCatalog ID exist, update the same
                                        if (iRowsAffect != 0 && BBCatID > 0)
                                        {
                                            // Same chunk bookkeeping as the procedure path. The
                                            // count is raised only when the insert affected a row
                                            // and BBCatID is positive.
                                            TotalChunckTransferCount++;
                                            if (BBCatIDStatus == 1)
                                            {
                                                if (TotalChunckCount == TotalChunckTransferCount)
                                                {
                                                    ////For Processing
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
                                                ////Both will be updated during InsertBBCatalog insertion
                                                UpdateToBBCatalog(BBCatID, TotalChunckCount, TotalChunckTransferCount, BBOrigName, BBExtension, false, false, sTransConnectionString, IsPluginExist);
                                            }
                                        }
                                    }
                                    command.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    // Same error classification as the procedure path. This catch
                                    // also logs the masked connection string and the query text,
                                    // which holds only column and parameter names.
                                    if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                                    {
                                        sTrans_DBError = ex.Message.ToString();
                                        WriteBackupErrorinSessioninfo(sTrans_DBError);
                                    }
                                    WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()). Ex -- " + ex.Message.ToString(), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : " + MaskConnectionString(sTransConnectionString), 0, 1);
                                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + sQuery, 0, 1);
                                    return false;
                                }
                            }
                        }
                        // The connection is closed and disposed explicitly on the success path. A
                        // failure here is classified and logged but does not change the true
                        // result.
                        try
                        {
                            objTransconnection.Close();
                            objTransconnection.Dispose();
                        }
                        catch (Exception exx)
                        {
                            if (exx.Message.ToString().ToLower().Contains("system resource exceeded") || exx.Message.ToString().ToLower().Contains("unspecified error") || exx.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = exx.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL(con.Close)). Exx -- " + exx.Message.ToString(), 0, 1);
                        }
                        // The catID field is updated only for split transfers. After a non-split
                        // insert it keeps whatever value an earlier call left there.
                        try
                        {
                            if (bSplit)
                            {
                                this.catID = catID;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // In timing mode the stopwatch is stopped, and its elapsed time is
                        // formatted by FormattedTimeFromMilliSecond and logged, followed by a
                        // blank line.
                        if (strNpLog == "DB" || strNpLog == "DB-Trans")
                        {
                            swTransDB.Stop();
                            string strEla = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => swTransDB : " + strEla, 0, 0);
                            WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => End.", 0, 0);
                            WriteLogFile(" ", 0, 0);
                        }
                        // True means no exception was raised. The row count itself is not checked,
                        // so a procedure call that reports zero rows still returns true.
                        return true;
                    }

                    // Reached only when objDTtransfer is null or has no rows. The connection was
                    // never opened and nothing is inserted, yet the result is false, as for a
                    // failure.
                    if (strNpLog == "DB" || strNpLog == "DB-Trans")
                    {
                        swTransDB.Stop();
                        string strEla = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => swTransDB : " + strEla, 0, 0);
                        WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => End.", 0, 0);
                        WriteLogFile(" ", 0, 0);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Errors that escape the inner handlers arrive here, such as an invalid connection
                // string, a failed Open, or a bad index or column name met while the INSERT text
                // is built. They get the same phrase classification as the inner catches.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
                WriteLogFile("Excp(InsertPrimaryCatalogforServerTransfer_SQL()).. Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Trans. ConnectionString : " + MaskConnectionString(sTransConnectionString), 0, 1);
                WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() --> Query : " + sQuery, 0, 1);
                // Unlike the inner catches, this one stops the stopwatch and writes the End line
                // in timing mode.
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strEla = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => swTransDB : " + strEla, 0, 0);
                    WriteLogFile("InsertPrimaryCatalogforServerTransfer_SQL() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                // Every failure caught here is reported only through the false return and the log.
                return false;
            }
        }

        /// <summary>
        /// Hides password values of a connection string before it is logged
        /// </summary>
        private static string MaskConnectionString(string connectionString)
        {
            // Null and empty strings are returned as they are.
            if (string.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }
            // Each password= or pwd= pair, in any letter case and with optional spaces around the
            // equals sign, has its value up to the next semicolon replaced. The key keeps its
            // original spelling through $1. For example, "Server=s;Pwd = abc;" becomes
            // "Server=s;Pwd=*****;".
            return Regex.Replace(connectionString, @"(?i)(password|pwd)\s*=\s*[^;]*", "$1=*****");
        }
        #endregion
    }
}
