// Stand-in for rbTransfer.exe, the backup client's older transfer program, which the transfer library
// starts to send a file again (RetryIntegrityFailedFileswithOldClient, src/TransferLibrary.IntegrityRetry.cs).
// The library passes no arguments: it writes BCTransfer.ini in MDBPath and starts "rbTransfer.exe" from
// the caller's current directory, so this program reads BCTransfer.ini in its working directory, through the
// library's own INIFile and the FTP client the library uses (VelreVel.dll and VelreVel.Stubs.dll beside it).
//  - [Backup] ftpurl, port, username, password, accountgroup, rcdid: logs in to the vault server as the
//    library does (REIN, USER user[rcdid], PASS, ACCT);
//  - [Backup] filename (local file), extension (the sub-folder), storename: uploads the file to
//    /<extension>/<storename>1, which the vault commits as /<extension>/<storename>;
//  - writes [Transfer] IsStarted, TransferStatus (Connecting to Server, Running, Completed, Error, Cancelled),
//    TransferredBytes, ErrorMsg, IsTransferCompleted;
//  - stops, leaving the upload unfinished, when [Backup] IsCancelled is True.
using System;
using System.IO;
using System.Threading;
using Dart.PowerTCP.Ftp;
using VelreVel;

namespace rbTransfer
{
    static class Program
    {
        static int Main()
        {
            TransferLibrary.INIFile ini = new TransferLibrary.INIFile(Path.Combine(Environment.CurrentDirectory, "BCTransfer.ini"));
            if (!File.Exists(ini.path)) return 2;
            Write(ini, "IsStarted", "True", "TransferStatus", "Connecting to Server", "TransferredBytes", "0", "ErrorMsg", "", "IsTransferCompleted", "False");
            Ftp ftp = new Ftp();
            long sent = 0;
            bool cancelled = false;
            ftp.Progress += (sender, e) => sent = e.Position;
            try
            {
                string user = ini.IniReadValue("Backup", "username"), rcdid = ini.IniReadValue("Backup", "rcdid");
                ftp.RawConnect(ini.IniReadValue("Backup", "ftpurl"), int.Parse(ini.IniReadValue("Backup", "port")));
                ftp.SendCommand("REIN");
                ftp.SendCommand("USER " + user + (rcdid != "" ? "[" + rcdid + "]" : ""));
                ftp.SendCommand("PASS " + ini.IniReadValue("Backup", "password"));
                ftp.SendCommand("ACCT " + ini.IniReadValue("Backup", "accountgroup"));
                if (Cancelled(ini))
                {
                    Write(ini, "TransferStatus", "Cancelled");
                    return 1;
                }
                Write(ini, "TransferStatus", "Running");
                using (new Timer(state =>
                {
                    Write(ini, "TransferredBytes", sent.ToString());
                    if (!cancelled && Cancelled(ini))
                    {
                        cancelled = true;
                        ftp.AbortTransfer();
                    }
                }, null, 500, 500))
                {
                    ftp.Put(ini.IniReadValue("Backup", "filename"), "/" + ini.IniReadValue("Backup", "extension").Trim('/', '\\') + "/" + ini.IniReadValue("Backup", "storename") + "1");
                }
                ftp.Close();
                Write(ini, "TransferredBytes", sent.ToString(), "TransferStatus", "Completed", "IsTransferCompleted", "True");
                return 0;
            }
            catch (Exception ex)
            {
                Write(ini, "TransferStatus", cancelled ? "Cancelled" : "Error", "ErrorMsg", cancelled ? "" : ex.Message.Replace("\r", " ").Replace("\n", " "), "TransferredBytes", sent.ToString());
                return 1;
            }
        }

        static bool Cancelled(TransferLibrary.INIFile ini)
        {
            return ini.IniReadValue("Backup", "IsCancelled").Equals("True", StringComparison.OrdinalIgnoreCase);
        }

        static void Write(TransferLibrary.INIFile ini, params string[] pairs)
        {
            for (int p = 0; p < pairs.Length; p += 2) ini.IniWriteValue("Transfer", pairs[p], pairs[p + 1]);
        }
    }
}
