// Stand-in for rbTransfer.exe, the backup client's older transfer program, which the transfer library
// starts to send a file again (RetryIntegrityFailedFileswithOldClient, src/TransferLib/TransferLibrary.cs).
// The library passes no arguments: it writes BCTransfer.ini in MDBPath and starts "rbTransfer.exe" from
// the caller's current directory (or with WorkingDirectory = MDBPath), so this program reads
// BCTransfer.ini in its working directory.
//  - [Backup] ftpurl, port, username, password, accountgroup, rcdid: logs in to the vault server as the
//    library does (REIN -> 220, USER user[rcdid] -> 331, PASS -> 332, ACCT -> 230), plain FTP over sockets,
//    passive, binary;
//  - [Backup] filename (local file), extension (the sub-folder), storename: uploads the file to
//    /<extension>/<storename>1, which the vault commits as /<extension>/<storename> (what the library
//    verifies afterwards);
//  - writes [Transfer] IsStarted=True, TransferStatus (Connecting to Server, Running, Completed, Error,
//    Cancelled), TransferredBytes, ErrorMsg, IsTransferCompleted (True/False);
//  - stops, leaving the upload unfinished, when [Backup] IsCancelled is True.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace rbTransfer
{
    static class Program
    {
        const string IniName = "BCTransfer.ini";

        static int Main()
        {
            string ini = Path.Combine(Environment.CurrentDirectory, IniName);
            if (!File.Exists(ini)) return 2;
            Write(ini, "IsStarted", "True", "TransferStatus", "Connecting to Server", "TransferredBytes", "0", "ErrorMsg", "", "IsTransferCompleted", "False");
            try
            {
                string file = Read(ini, "filename").Replace('\\', Path.DirectorySeparatorChar);
                string remote = "/" + Read(ini, "extension").Trim('/', '\\') + "/" + Read(ini, "storename") + "1";
                string user = Read(ini, "username"), rcdid = Read(ini, "rcdid");
                if (rcdid != "") user += "[" + rcdid + "]";

                using (TcpClient control = new TcpClient(Read(ini, "ftpurl"), int.Parse(Read(ini, "port"))))
                {
                    NetworkStream cs = control.GetStream();
                    StreamReader r = new StreamReader(cs, Encoding.UTF8);
                    Expect(r, null, cs, "220");
                    Expect(r, "REIN", cs, "220");
                    Expect(r, "USER " + user, cs, "331");
                    Expect(r, "PASS " + Read(ini, "password"), cs, "332");
                    Expect(r, "ACCT " + Read(ini, "accountgroup"), cs, "230");
                    Expect(r, "TYPE I", cs, "200");
                    Match m = Regex.Match(Expect(r, "PASV", cs, "227"), @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
                    string host = m.Groups[1].Value + "." + m.Groups[2].Value + "." + m.Groups[3].Value + "." + m.Groups[4].Value;
                    int port = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);

                    long sent = 0;
                    bool cancelled = false;
                    if (Cancelled(ini))
                    {
                        Write(ini, "TransferStatus", "Cancelled");
                        return 1;
                    }
                    Write(ini, "TransferStatus", "Running");
                    using (FileStream input = File.OpenRead(file))
                    using (TcpClient data = new TcpClient(host, port))
                    {
                        Expect(r, "STOR " + remote, cs, "150", "125");
                        NetworkStream ds = data.GetStream();
                        byte[] buf = new byte[65536];
                        DateTime last = DateTime.UtcNow;
                        int n;
                        while (!cancelled && (n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            ds.Write(buf, 0, n);
                            sent += n;
                            if ((DateTime.UtcNow - last).TotalMilliseconds >= 500)
                            {
                                last = DateTime.UtcNow;
                                cancelled = Cancelled(ini);
                                Write(ini, "TransferredBytes", sent.ToString());
                            }
                        }
                        if (cancelled)
                        {
                            // A reset, not an end of file: the vault keeps the upload under its suffix.
                            data.Client.LingerState = new LingerOption(true, 0);
                            data.Client.Close();
                        }
                    }
                    if (cancelled)
                    {
                        Write(ini, "TransferStatus", "Cancelled", "TransferredBytes", sent.ToString());
                        return 1;
                    }
                    Expect(r, null, cs, "226", "250");
                    Send(cs, "QUIT");
                    Write(ini, "TransferredBytes", sent.ToString(), "TransferStatus", "Completed", "IsTransferCompleted", "True");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Write(ini, "TransferStatus", "Error", "ErrorMsg", ex.Message.Replace("\r", " ").Replace("\n", " "));
                return 1;
            }
        }

        // Sends a command (none: only reads), reads the full reply and checks its code.
        static string Expect(StreamReader r, string command, NetworkStream cs, params string[] codes)
        {
            if (command != null) Send(cs, command);
            string line = r.ReadLine() ?? "";
            string reply = line;
            if (line.Length > 3 && line[3] == '-')
            {
                string end = line.Substring(0, 3) + " ";
                while ((line = r.ReadLine()) != null && !line.StartsWith(end)) reply += "\n" + line;
                reply += "\n" + line;
                line = line ?? "";
            }
            foreach (string code in codes)
            {
                if (line.StartsWith(code)) return reply;
            }
            throw new IOException("Request: " + (command != null && command.StartsWith("PASS ") ? "PASS ****" : command) + " Response: " + line);
        }

        static void Send(NetworkStream cs, string command)
        {
            byte[] b = Encoding.UTF8.GetBytes(command + "\r\n");
            cs.Write(b, 0, b.Length);
        }

        static bool Cancelled(string ini)
        {
            return Read(ini, "IsCancelled").Equals("True", StringComparison.OrdinalIgnoreCase);
        }

        // [Backup] key, "" when missing (the library's INIFile reading: whole file each time).
        static string Read(string ini, string key)
        {
            bool inBackup = false;
            foreach (string line in ReadLines(ini))
            {
                string t = line.Trim();
                if (t.StartsWith("[")) inBackup = t.Equals("[Backup]", StringComparison.OrdinalIgnoreCase);
                else if (inBackup && t.IndexOf('=') > 0 && t.Substring(0, t.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(t.IndexOf('=') + 1).Trim().Trim('"');
            }
            return "";
        }

        // Sets [Transfer] key=value pairs, keeping the rest of the file.
        static void Write(string ini, params string[] pairs)
        {
            List<string> lines = ReadLines(ini);
            int start = lines.FindIndex(l => l.Trim().Equals("[Transfer]", StringComparison.OrdinalIgnoreCase));
            if (start < 0) { lines.Add("[Transfer]"); start = lines.Count - 1; }
            for (int p = 0; p < pairs.Length; p += 2)
            {
                int end = start + 1, found = -1;
                for (; end < lines.Count && !lines[end].Trim().StartsWith("["); end++)
                {
                    int eq = lines[end].IndexOf('=');
                    if (eq > 0 && lines[end].Substring(0, eq).Trim().Equals(pairs[p], StringComparison.OrdinalIgnoreCase)) found = end;
                }
                if (found >= 0) lines[found] = pairs[p] + "=" + pairs[p + 1];
                else lines.Insert(end, pairs[p] + "=" + pairs[p + 1]);
            }
            for (int tries = 0; ; tries++)
            {
                try { File.WriteAllLines(ini, lines.ToArray()); return; }
                catch (IOException) { if (tries == 10) throw; System.Threading.Thread.Sleep(50); }
            }
        }

        static List<string> ReadLines(string ini)
        {
            for (int tries = 0; ; tries++)
            {
                try { return File.Exists(ini) ? new List<string>(File.ReadAllLines(ini)) : new List<string>(); }
                catch (IOException) { if (tries == 10) throw; System.Threading.Thread.Sleep(50); }
            }
        }
    }
}
