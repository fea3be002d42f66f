/*
 * Uploads a local file to the FTP server through the shared ftpClnt, and calls ConnectHSFTP first
 * when the client is not connected. RetryIntegrityFailedFileswithOldClient_Old counts attempts in
 * the shared mlngFileRetryCNT and uploads again. It then compares the size VerifyServer reports
 * with the expected size. On a mismatch it deletes the remote file, writes the job into
 * BCTransfer.ini under MDBPath, starts velreVel.exe unless the ini says it has started, and polls
 * the ini once a second for the outcome. CopyofTransferFiletoServer uploads with replace semantics
 * and, on specific exception messages, switches to append semantics or calls
 * RetryTransferFiletoServer, which CopyofRetryTransferFiletoServer also calls while the shared
 * counter stays below FTPFileRetry.
 */
#pragma warning disable 1591
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Linq;

using Dart.PowerTCP.Ftp;
using System.Diagnostics;


namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// Returns true when the server size matches lngTraPrepSize or when the ini reports
        /// TransferStatus "Completed". Returns false on cancel, when the retry limit is passed,
        /// when the polled transfer ends any other way, or when reconnecting fails. Exceptions go
        /// to the catch block, which may call RetryIntegrityFailedFileswithOldClient and sets
        /// RetVal from it.
        /// </summary>
        private bool RetryIntegrityFailedFileswithOldClient_Old(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename, long lngTraPrepSize)
        {
            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient().", 0, 1);
            // Only the failed-reconnect branch and the catch block assign RetVal. Every other path
            // returns a literal directly.
            bool RetVal = true;

            try
            {

                //if user clicked cancel button then return the control to the main screen.
                if (BackupProgressStatus == "Cancel")
                {
                    // Returns before the counter is touched, so a cancelled run leaves
                    // mlngFileRetryCNT and the retry limit as they were.
                    return false;
                }

                // Picks the limit for this run. With intIntegrityMaxRetry = 3 the limit
                // mlngFTPFileRetry becomes 3 and the running count is kept. With 0 or less the
                // count is reset to 0, so it becomes 1 below and is checked against whatever
                // mlngFTPFileRetry already holds.
                if (intIntegrityMaxRetry > 0)
                {
                    mlngFTPFileRetry = intIntegrityMaxRetry;
                }
                else
                {
                    mlngFileRetryCNT = 0;
                }
                //now check the file retry count.
                mlngFileRetryCNT = mlngFileRetryCNT + 1;
                //Sleep Seconds before attempting retry.
                if (FTPFileRetryAfter > 0)
                {
                    // FTPFileRetryAfter is in seconds. A value of 5 blocks this thread for 5000 ms
                    // before every attempt, including the first call for a file.
                    Thread.Sleep(FTPFileRetryAfter * 1000);

                }
                //Check for Retry file count
                if (mlngFileRetryCNT > 0)
                {
                    // With limit 3, counts 1 to 3 log "Retry Transfer: n out of 3" and go on.
                    // Count 4 logs the limit and returns false without touching the server.
                    if (mlngFileRetryCNT > mlngFTPFileRetry)
                    {
                        WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename, 3, 1);
                        return false;
                    }
                    else
                    {
                        WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename, 3, 1);
                    }

                }

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient().", 0, 1);
                }

                if (ftpClnt.Connected)
                {
                    try
                    {
                        // Each handler is added with += inside a try whose catch is empty, so a
                        // failure here cannot stop the upload.
                        ftpClnt.Progress += ftpClient_Progress;
                        ftpClnt.Trace += ftpClnt_Trace;
                        ftpClnt.ConnectedChanged += ftpClnt_ConnectedChanged;
                    }
                    catch (Exception)
                    {
                    }


                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1);
                        // DoCheckRestart is called here only to put its result in the log, and
                        // only in verbose mode.
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Restart Supported : " + DoCheckRestart(), 0, 1);
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient step 1.", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> sDestFileName : " + sDestFileName, 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> bUsePassive : " + bUsePassive, 0, 1);
                    }
                    // Restart is switched on and the rate cap applied before Put. The Timeout
                    // parameter is not applied in this method, so the client keeps its current
                    // timeout.
                    ftpClnt.Restart = true;
                    if (Throttle > 0)
                    {
                        // A Throttle of 0 or less leaves MaxTransferRate at its existing value.
                        ftpClnt.MaxTransferRate = Throttle;
                    }
                    // The remote name is AppendFS(sFTPDirectory, sSubFolder) followed by
                    // sDestFileName and sFileExt. The size check and the delete below use the same
                    // prefix and sDestFileName without sFileExt.
                    ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);
                    // Any difference from lngTraPrepSize counts as an integrity failure and starts
                    // the cleanup and handoff. An equal size returns true at once.
                    if (VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, 0) != lngTraPrepSize)
                    {

                        //Cleanup Start
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 1", 0, 1);
                        // Deletes the partial remote file. If the client has dropped, it
                        // reconnects through ConnectHSFTP first. Any exception is swallowed so the
                        // handoff below still runs.
                        try
                        {
                            if (ftpClnt.Connected)
                            {
                                ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                            }
                            else
                            {
                                if (ConnectHSFTP())
                                {
                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 2", 0, 1);
                        Thread.Sleep(1000);
                        // Writes the job into the Backup section of BCTransfer.ini under MDBPath.
                        // The section gets server URL, port, credentials, account, local file,
                        // subfolder (as "extension"), store name, expected size and ST_LoginRcdID.
                        // The values are read back from the Transfer section of the same file.
                        INIFile oApp = new INIFile(AppendBS(MDBPath) + "BCTransfer.ini");
                        oApp.IniWriteValue("Backup", "ftpurl", strFTPURL.ToString());
                        oApp.IniWriteValue("Backup", "port", strFTPPort.ToString());
                        oApp.IniWriteValue("Backup", "username", sUsername.ToString());
                        oApp.IniWriteValue("Backup", "password", sPassword.ToString());
                        oApp.IniWriteValue("Backup", "accountgroup", sAccount.ToString());
                        oApp.IniWriteValue("Backup", "filename", sFile);
                        oApp.IniWriteValue("Backup", "extension", sSubFolder);
                        oApp.IniWriteValue("Backup", "storename", sDestFileName);
                        oApp.IniWriteValue("Backup", "filesize", lngTraPrepSize.ToString());
                        oApp.IniWriteValue("Backup", "rcdid", ST_LoginRcdID.ToString());

                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 3", 0, 1);
                        Thread.Sleep(3000);
                        // Reads IsStarted after a 3-second wait. Any value other than exactly
                        // "True", including an empty read, launches the executable.
                        IsTraStart = oApp.IniReadValue("Transfer", "IsStarted");
                        if (IsTraStart != "True")
                        {
                            try
                            {
                                // Tries the bare executable name first. When that throws a
                                // Win32Exception with NativeErrorCode 2 (file not found), it
                                // retries with the full path under MDBPath. Other errors are
                                // swallowed and polling still starts.
                                Process.Start("velreVel.exe", "");
                            }
                            catch (Exception Ex)
                            {
                                if ((Ex as System.ComponentModel.Win32Exception)?.NativeErrorCode == 2)
                                {
                                    Process.Start(AppendBS(MDBPath) + "velreVel.exe", "");
                                }
                            }
                        }
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 4", 0, 1);
                        Thread.Sleep(2000);
                        // Polls about once a second. The loop stops when IsTransferCompleted is
                        // "True" and TransferStatus is "Error" or "Completed", or when
                        // IsProcessOpen("velreVel") returns false. For example, "True" with
                        // "Uploading" keeps polling while the process runs.
                        do
                        {
                            IsTraCom = oApp.IniReadValue("Transfer", "IsTransferCompleted");
                            sTraStat = oApp.IniReadValue("Transfer", "TransferStatus");
                            sTraByte = oApp.IniReadValue("Transfer", "TransferredBytes");
                            sTraErrMsg = oApp.IniReadValue("Transfer", "ErrorMsg");
                            if (!String.IsNullOrEmpty(sTraStat))
                            {
                                // Only the status "Connecting to Server" is copied to
                                // ST_ServerStatus. Other statuses are logged but not shown.
                                if (sTraStat == "Connecting to Server")
                                {
                                    ST_ServerStatus = "Connecting to server...";
                                }

                            }

                            if (!String.IsNullOrEmpty(sTraByte))
                            {
                                try
                                {
                                    // Mirrors the reported byte count into FTPBytesTransferred. A
                                    // value that does not parse as Int64 is ignored, so the
                                    // previous count stays.
                                    FTPBytesTransferred = Convert.ToInt64(sTraByte);
                                }
                                catch
                                {
                                }

                            }

                            Thread.Sleep(1000);

                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom, 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat, 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraByte : " + sTraByte, 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraErrMsg : " + sTraErrMsg, 0, 1);

                        } while (!(IsTraCom == "True" && (sTraStat == "Error" || sTraStat == "Completed")) && IsProcessOpen("velreVel"));
                        WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 5", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Do While End.", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat, 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom, 0, 1);

                        // Only a final status of "Completed" is success. "Error", or a process
                        // that exits while the status is still something else, takes the failure
                        // branch.
                        if (sTraStat == "Completed")
                        {
                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 6", 0, 1);

                            // The job file is deleted on success and on failure alike. A failed
                            // delete is ignored.
                            if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                            {
                                try
                                {
                                    File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                }
                                catch
                                {
                                }
                            }

                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Transfer completed.", 0, 1);
                            return true;

                        }
                        else
                        {
                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 7", 0, 1);

                            if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                            {
                                try
                                {
                                    File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                }
                                catch
                                {
                                }
                            }

                            // sTraErrMsg is the ErrorMsg value from the last poll, which may be
                            // empty.
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). Err : " + sTraErrMsg, 0, 1);
                            return false;
                        }
                    }
                    else
                    {
                        //server file size is equal to source file size.
                        return true;
                    }
                    //Cleanup End
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient step 2.", 0, 1);
                    }
                }
                else
                {
                    // Disconnected branch: it runs the same upload, size check and handoff as the
                    // connected branch, but only after ConnectHSFTP returns true.
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Ftp is disconnected.", 3, 1);
                    WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Trying to reconnect ftp.", 3, 1);
                    if (ConnectHSFTP())
                    {
                        try
                        {
                            ftpClnt.Progress += ftpClient_Progress;
                            ftpClnt.Trace += ftpClnt_Trace;
                            ftpClnt.ConnectedChanged += ftpClnt_ConnectedChanged;
                        }
                        catch (Exception)
                        {
                        }
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Ftp is re-connected.", 0, 1);
                            // Logs bRestartSupported instead of calling DoCheckRestart as the
                            // connected branch does.
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Restart Supported : " + bRestartSupported, 0, 1);
                        }

                        ftpClnt.Restart = true;
                        if (Throttle > 0)
                        {
                            ftpClnt.MaxTransferRate = Throttle;
                        }
                        // Same remote naming as the connected branch: sFileExt is appended for the
                        // upload only.
                        ftpClnt.Put(sFile, AppendFS(sFTPDirectory, sSubFolder) + sDestFileName + sFileExt);
                        if (VerifyServer(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName, 0) != lngTraPrepSize)
                        {
                            //Cleanup Start
                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 1.", 0, 1);
                            try
                            {
                                if (ftpClnt.Connected)
                                {
                                    ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                }
                                else
                                {
                                    if (ConnectHSFTP())
                                    {
                                        ftpClnt.Delete(AppendFS(sFTPDirectory, sSubFolder) + sDestFileName);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 2.", 0, 1);
                            Thread.Sleep(1000);
                            // Writes the same Backup keys as the connected branch. In this branch
                            // the 3-second wait comes before the Step 3 log line.
                            INIFile oApp = new INIFile(AppendBS(MDBPath) + "BCTransfer.ini");
                            oApp.IniWriteValue("Backup", "ftpurl", strFTPURL.ToString());
                            oApp.IniWriteValue("Backup", "port", strFTPPort.ToString());
                            oApp.IniWriteValue("Backup", "username", sUsername.ToString());
                            oApp.IniWriteValue("Backup", "password", sPassword.ToString());
                            oApp.IniWriteValue("Backup", "accountgroup", sAccount.ToString());
                            oApp.IniWriteValue("Backup", "filename", sFile);
                            oApp.IniWriteValue("Backup", "extension", sSubFolder);
                            oApp.IniWriteValue("Backup", "storename", sDestFileName);
                            oApp.IniWriteValue("Backup", "filesize", lngTraPrepSize.ToString());
                            oApp.IniWriteValue("Backup", "rcdid", ST_LoginRcdID.ToString());

                            Thread.Sleep(3000);

                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 3.", 0, 1);
                            IsTraStart = oApp.IniReadValue("Transfer", "IsStarted");
                            if (IsTraStart != "True")
                            {
                                try
                                {
                                    Process.Start("velreVel.exe", "");
                                }
                                catch (Exception Ex)
                                {
                                    // Same two-stage launch as above: bare name, then the MDBPath
                                    // location when the error code is 2.
                                    if ((Ex as System.ComponentModel.Win32Exception)?.NativeErrorCode == 2)
                                    {
                                        Process.Start(AppendBS(MDBPath) + "velreVel.exe", "");
                                    }
                                }


                            }
                            Thread.Sleep(2000);
                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 4.", 0, 1);
                            // Same exit rule as the other loop: completed with "Error" or
                            // "Completed", or the helper process no longer found.
                            do
                            {
                                IsTraCom = oApp.IniReadValue("Transfer", "IsTransferCompleted");
                                sTraStat = oApp.IniReadValue("Transfer", "TransferStatus");
                                sTraByte = oApp.IniReadValue("Transfer", "TransferredBytes");
                                sTraErrMsg = oApp.IniReadValue("Transfer", "ErrorMsg");

                                if (!String.IsNullOrEmpty(sTraStat))
                                {
                                    if (sTraStat == "Connecting to Server")
                                    {
                                        ST_ServerStatus = "Connecting to server...";
                                    }

                                }
                                if (!String.IsNullOrEmpty(sTraByte))
                                {
                                    try
                                    {
                                        FTPBytesTransferred = Convert.ToInt64(sTraByte);
                                    }
                                    catch
                                    {
                                    }

                                }

                                Thread.Sleep(1000);

                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom, 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat, 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraByte : " + sTraByte, 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraErrMsg : " + sTraErrMsg, 0, 1);
                            } while (!(IsTraCom == "True" && (sTraStat == "Error" || sTraStat == "Completed")) && IsProcessOpen("velreVel"));
                            WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 5.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Do While End.", 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> sTraStat : " + sTraStat, 0, 1);
                            WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> IsTraCom : " + IsTraCom, 0, 1);
                            // As before, only "Completed" returns true, and the job file is
                            // removed in both outcomes.
                            if (sTraStat == "Completed")
                            {
                                WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 6.", 0, 1);
                                if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                                {
                                    try
                                    {
                                        File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                    }
                                    catch
                                    {
                                    }
                                }

                                WriteLogFile("RetryIntegrityFailedFileswithOldClient. --> Transfer completed.", 0, 1);
                                return true;

                            }
                            else
                            {
                                WriteLogFile("Calling RetryIntegrityFailedFileswithOldClient(). Step 7.", 0, 1);

                                if (File.Exists(AppendBS(MDBPath) + "BCTransfer.ini"))
                                {
                                    try
                                    {
                                        File.Delete(AppendBS(MDBPath) + "BCTransfer.ini");
                                    }
                                    catch
                                    {
                                    }
                                }

                                WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1);
                                WriteLogFile("RetryIntegrityFailedFileswithOldClient(). Err : " + sTraErrMsg, 0, 1);
                                return false;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // ConnectHSFTP failed, so nothing was uploaded. RetVal becomes false and
                        // control falls through to the final return.
                        RetVal = false;
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). --> Re-try failed.", 0, 1);
                        WriteLogFile("RetryIntegrityFailedFileswithOldClient(). File : " + sFile, 0, 1);
                    }
                }
            }
            catch (Exception e1)
            {
                // A cancel set while the transfer was failing ends the method with false, with no
                // retry and no counter adjustment.
                if (BackupProgressStatus == "Cancel")
                {
                    return false;
                }


                //Root cause: sometimes if timeout thrown then it starts retrying again after the ftp forcibly closed.
                //solution: stop retrying after every reta counter. 
                // Function shows the actual not transferred file error.
                if (mlngFileRetryCNT < FTPFileRetry)
                {
                    // While mlngFileRetryCNT is below FTPFileRetry, it calls
                    // RetryIntegrityFailedFileswithOldClient and keeps its result as RetVal. The
                    // counter adjustments below run only after that call returns.
                    RetVal = RetryIntegrityFailedFileswithOldClient(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename, lngTraPrepSize);

                    // The exception text is matched by substring. For the data-connection,
                    // closed-connection, failed-connection and PASV messages the counter goes down
                    // by one, so that failure does not use up a retry. The three connection-loss
                    // cases also call Logout.
                    if (e1.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT--;
                    }
                    else if (e1.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (e1.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (e1.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (e1.Message.ToString().Contains("Request: PASV"))
                    {
                        // For a PASV failure it sends a raw PASV command on the current client
                        // before giving the count back.
                        ftpClnt.SendCommand("PASV");
                        mlngFileRetryCNT--;
                    }
                    else if (mlngFileRetryCNT > 0)
                    {
                        // Any other message only logs the count. Past the limit, the limit is
                        // reported in place of the count.
                        if (mlngFileRetryCNT > mlngFTPFileRetry)
                        {
                            WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename, 3, 0);
                        }
                        else
                        {
                            WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename, 3, 0);
                        }
                    }
                }
                else
                {
                    // Limit reached: no further call is made and RetVal is false. The same message
                    // checks still adjust the counter and may log out or send PASV.
                    RetVal = false;

                    if (e1.Message.ToString().Contains("150 Opening Binary mode data connection"))
                    {
                        mlngFileRetryCNT--;
                    }
                    else if (e1.Message.ToString().Contains("Control connection unexpectedly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (e1.Message.ToString().Contains("A connection attempt failed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (e1.Message.ToString().Contains("An existing connection was forcibly closed"))
                    {
                        mlngFileRetryCNT--;
                        Logout();
                    }
                    else if (e1.Message.ToString().Contains("Request: PASV"))
                    {
                        mlngFileRetryCNT--;
                        ftpClnt.SendCommand("PASV");
                    }
                    else if (mlngFileRetryCNT > 0)
                    {
                        if (mlngFileRetryCNT > mlngFTPFileRetry)
                        {
                            WriteLogFile("Retry Transfer: " + mlngFTPFileRetry + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename, 0, 0);
                        }
                        else
                        {
                            WriteLogFile("Retry Transfer: " + mlngFileRetryCNT + " out of " + mlngFTPFileRetry + "  for File = " + sOrgFilename, 0, 0);
                        }
                        // Only unrecognized exceptions with a positive count reach this log, which
                        // writes the full exception text with the original file name.
                        WriteLogFile("FILE NOT TRANSFERRED. FILE NAME = " + sOrgFilename + " REASON: " + e1.ToString(), 0, 0);


                    }
                }
            }

            // Reached only from the failed-reconnect branch and the catch block; every other path
            // has already returned.
            return RetVal;
        }
        /// <summary>
        /// Uploads one file with StoreType.Replace and returns true when Put completes. Its remote
        /// path is AppendBS(sSubFolder) + sDestFileName, with no sFTPDirectory or sFileExt.
        /// Failures are classified by exact exception message: socket failures reconnect and
        /// append, "Operation in progress" appends, lost control connections call
        /// RetryTransferFiletoServer, and anything else returns false.
        /// </summary>
        private bool CopyofTransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename)
        {
            if (strNpLog == "True" || strNpLog == "Trans")
            {
                WriteLogFile("Calling TransferFiletoServer().", 0, 1);
            }
            try
            {
                // Handlers are added on every call, before any connection check. A failure to add
                // them is ignored.
                ftpClnt.Progress += ftpClient_Progress;
                ftpClnt.Trace += ftpClnt_Trace;
                ftpClnt.ConnectedChanged += ftpClnt_ConnectedChanged;
            }
            catch (Exception)
            {
            }

            try
            {

                if (ftpClnt.Connected)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1);
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TransferFiletoServer step 1.", 0, 1);
                        WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                    }
                    if (Throttle > 0)
                    {
                        ftpClnt.MaxTransferRate = Throttle;
                    }
                    // Timeout and Throttle are applied only when positive, so 0 keeps the client's
                    // current values.
                    if (Timeout > 0)
                    {
                        ftpClnt.Timeout = Timeout;
                    }
                    // Passive mode follows bUsePassive. Replace makes the put overwrite any
                    // existing remote file of that name.
                    ftpClnt.Passive = bUsePassive;
                    ftpClnt.StoreType = StoreType.Replace;
                    ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("TransferFiletoServer step 2.", 0, 1);
                    }
                    // Success here means only that Put returned without throwing. No size check is
                    // made.
                    return true;
                }
                else
                {
                    WriteLogFile("TransferFiletoServer(). --> Ftp is disconnected.", 0, 1);
                    WriteLogFile("TransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);
                    // On reconnect it applies the same settings before uploading. An exception in
                    // this inner try is logged and returns false without reaching the outer
                    // classification.
                    if (ConnectHSFTP())
                    {
                        WriteLogFile("TransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
                        try
                        {
                            if (Throttle > 0)
                            {
                                ftpClnt.MaxTransferRate = Throttle;
                            }
                            if (Timeout > 0)
                            {
                                ftpClnt.Timeout = Timeout;
                            }
                            ftpClnt.Passive = bUsePassive;
                            ftpClnt.StoreType = StoreType.Replace;
                            ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                            return true;

                        }
                        catch (Exception e8)
                        {
                            WriteLogFile("Excp(TransferFiletoServer()).. Ex -- " + e8.Message.ToString(), 0, 1);
                            WriteLogFile("TransferFiletoServer(). File : " + sFile, 0, 1);
                            return false;
                        }
                    }
                    else
                    {
                        WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
                        WriteLogFile("TransferFiletoServer(). File : " + sFile, 0, 1);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Resets the progress counter before deciding how to recover, so a later append
                // attempt counts from zero.
                FTPBytesTransferred = 0;

                WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + ex.Message.ToString(), 0, 1);
                WriteLogFile("TransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                WriteLogFile("TransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                WriteLogFile("TransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                WriteLogFile("TransferFiletoServer(). --> Th.e : " + Throttle, 0, 1);
                WriteLogFile("TransferFiletoServer(). --> T.ot : " + Timeout, 0, 1);
                // Matches two socket-level messages by exact text, including punctuation and
                // spacing. A message that differs by one character falls to the final else and
                // returns false.
                if (ex.Message.ToString() == "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out." ||
                    ex.Message.ToString() == "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond")
                {
                    if (ftpClnt.Connected)
                    {


                        // Disconnects when the client still reports a connection. The check below
                        // then decides whether to append on the existing session or reconnect
                        // first.
                        DisConnectFTP();

                    }


                    if (ftpClnt.Connected)
                    {
                        WriteLogFile("TransferFiletoServer(). --> ftpClnt.Connected = True", 0, 1);
                        try
                        {
                            // Append makes the put add to the remote file instead of replacing it.
                            // A failure here is logged and returns false with no further retry.
                            ftpClnt.StoreType = StoreType.Append;
                            ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                            return true;
                        }
                        catch (Exception e3)
                        {
                            WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + e3.Message.ToString(), 0, 1);
                            WriteLogFile("TransferFiletoServer(). File : " + sFile, 0, 1);
                            return false;
                        }

                    }
                    else
                    {
                        WriteLogFile("TransferFiletoServer(). --> Ftp is disconnected.", 0, 1);
                        WriteLogFile("TransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);
                        // Reconnects through ConnectHSFTP and appends. If the reconnect fails, the
                        // method returns false.
                        if (ConnectHSFTP())
                        {
                            WriteLogFile("TransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
                            try
                            {
                                ftpClnt.StoreType = StoreType.Append;
                                ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                                return true;
                            }
                            catch (Exception e4)
                            {
                                WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + e4.Message.ToString(), 0, 1);
                                WriteLogFile("TransferFiletoServer(). File : " + sFile, 0, 1);
                                return false;
                            }


                        }
                        else
                        {
                            WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
                            WriteLogFile("TransferFiletoServer(). File : " + sFile, 0, 1);
                            return false;
                        }

                    }
                }
                else if (ex.Message.ToString().Replace(".", "").Trim() == "Operation in progress")
                {
                    // Periods are stripped and the text trimmed before the comparison, so
                    // "Operation in progress." matches. The upload is retried once in append mode
                    // on the same connection.
                    try
                    {
                        ftpClnt.StoreType = StoreType.Append;
                        WriteLogFile("TransferFiletoServer(). Retry the file again. Filename : " + sFile, 0, 1);
                        ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                        return true;
                    }
                    catch (Exception e5)
                    {
                        WriteLogFile("Excp(TransferFiletoServer()). Ex -- " + e5.Message.ToString(), 0, 1);
                        WriteLogFile("TransferFiletoServer(). File : " + sFile, 0, 1);
                        return false;
                    }
                }
                else if (ex.Message.ToString().ToLower().Trim() == "control connection unexpectedly closed" ||
                        ex.Message.ToString().Replace(".", "").Trim() == "An existing connection was forcibly closed by the remote host")
                {
                    // A closed control connection (compared in lower case) or a forcibly closed
                    // connection (periods stripped) hands the file to RetryTransferFiletoServer.
                    // That call's result decides the return value.
                    if (RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename))
                    {
                        return true;
                    }
                    else
                    {
                        WriteLogFile("TransferFiletoServer(). --> Re-try failed.", 0, 1);
                        WriteLogFile("TransferFiletoServer(). File : " + sFile, 0, 1);
                        return false;
                    }
                }
                else
                {
                    // Any other exception returns false. Only the log lines above record its
                    // cause.
                    return false;
                }
            }
        }
        /// <summary>
        /// Increments the shared mlngFileRetryCNT and uploads with Replace, reconnecting first if
        /// needed. After an exception it calls RetryTransferFiletoServer while the count is below
        /// FTPFileRetry. Returns true when Put did not throw, false when reconnecting fails or the
        /// limit is reached.
        /// </summary>
        private bool CopyofRetryTransferFiletoServer(string sFile, string sSubFolder, string sDestFileName, int Throttle, int Timeout, string sOrgFilename)
        {
            try
            {
                ftpClnt.Progress += ftpClient_Progress;
                ftpClnt.Trace += ftpClnt_Trace;
                ftpClnt.ConnectedChanged += ftpClnt_ConnectedChanged;
            }
            catch (Exception)
            {
            }

            bool RetVal = true;

            try
            {
                // The increment happens before the upload, so with FTPFileRetry = 3 an exception
                // at count 3 returns false, while one at count 2 triggers another call. Nothing in
                // this method resets the counter.
                mlngFileRetryCNT = mlngFileRetryCNT + 1;

                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling RetryTransferFiletoServer().", 0, 1);
                }
                if (ftpClnt.Connected)
                {
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("Ftp connected.", 0, 1);
                    }

                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryTransferFiletoServer step 1.", 0, 1);
                        WriteLogFile("RetryTransferFiletoServer(). --> sFile : " + sFile, 0, 1);
                        WriteLogFile("RetryTransferFiletoServer(). --> sSubFolder : " + sSubFolder, 0, 1);
                        WriteLogFile("RetryTransferFiletoServer(). --> sDestFileName : " + sDestFileName, 0, 1);
                    }
                    if (Throttle > 0)
                    {
                        ftpClnt.MaxTransferRate = Throttle;
                    }
                    if (Timeout > 0)
                    {
                        ftpClnt.Timeout = Timeout;
                    }
                    ftpClnt.Passive = bUsePassive;
                    ftpClnt.StoreType = StoreType.Replace;
                    // Same settings and path as CopyofTransferFiletoServer: Replace mode,
                    // AppendBS(sSubFolder) + sDestFileName.
                    ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                    if (strNpLog == "True" || strNpLog == "Trans")
                    {
                        WriteLogFile("RetryTransferFiletoServer step 2.", 0, 1);
                    }

                }
                else
                {
                    WriteLogFile("RetryTransferFiletoServer(). --> Ftp is disconnected.", 0, 1);
                    WriteLogFile("RetryTransferFiletoServer(). --> Trying to reconnect ftp.", 0, 1);
                    if (ConnectHSFTP())
                    {
                        WriteLogFile("RetryTransferFiletoServer(). --> Ftp is re-connected.", 0, 1);
                        if (Throttle > 0)
                        {
                            ftpClnt.MaxTransferRate = Throttle;
                        }
                        if (Timeout > 0)
                        {
                            ftpClnt.Timeout = Timeout;
                        }
                        ftpClnt.Passive = bUsePassive;
                        ftpClnt.StoreType = StoreType.Replace;
                        ftpClnt.Put(sFile, AppendBS(sSubFolder) + sDestFileName);
                    }
                    else
                    {
                        // A failed reconnect is not retried here. RetVal is false and the method
                        // returns it directly.
                        RetVal = false;
                        WriteLogFile("RetryTransferFiletoServer(). --> Re-try failed.", 0, 1);
                        WriteLogFile("RetryTransferFiletoServer(). File : " + sFile, 0, 1);
                    }
                }
            }
            catch (Exception)
            {
                // The exception itself is not logged. Only the counter comparison decides between
                // another RetryTransferFiletoServer call and false.
                if (mlngFileRetryCNT < FTPFileRetry)
                {
                    RetVal = RetryTransferFiletoServer(sFile, sSubFolder, sDestFileName, Throttle, Timeout, sOrgFilename);
                }
                else
                {
                    RetVal = false;
                }
            }

            return RetVal;
        }
    }
}
#pragma warning restore 1591
