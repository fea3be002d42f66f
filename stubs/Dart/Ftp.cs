// Stand-in replacing the commercial Dart PowerTCP Ftp library (Dart.PowerTCP.Ftp), written from the
// library's call sites in src/ (shared/notes/ftp.md), not from the vendor's documentation.
// Real FTP over System.Net.Sockets: one control connection (UTF-8 lines), passive (PASV) or active
// (PORT) data connections, binary (TYPE I) transfers. Only the members the code calls.
// Rules adopted where the callers leave it open:
//  - Timeout: 0 = none; below 1000 = seconds; else milliseconds. Default 30 s.
//  - MaxTransferRate: bytes per second, 0 = unlimited.
//  - Negative replies throw "Request: <command>\r\nResponse: <code> <text>" (a PASS is masked);
//    socket failures throw the Windows wording the callers compare; a second call while one runs
//    throws "Operation in progress.".
//  - Put with Restart: SIZE probe; 0 < remote size <= local length resumes with REST n, else sends all.
//    REST is sent before every STOR/RETR (REST 0 when starting at 0), so no earlier REST lingers.
//  - Get always overwrites; on failure the local file is deleted.
//  - List(spec): spec = [dir/]pattern; the dir is listed (LIST, or NLST when !full) and the DOS
//    pattern (*, ?, "*.*" = all, case-insensitive) is applied here. Names-only entries have no
//    size/time; their Type is Directory when the name has no '.', else File.
//  - Handler exceptions in Progress/Trace/ConnectedChanged are ignored.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dart.PowerTCP.Ftp
{
    public class Ftp
    {
        const string MsgClosed = "Control connection unexpectedly closed";
        const string MsgReset = "An existing connection was forcibly closed by the remote host";
        const string MsgTimeout = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond";
        const string MsgSend = "Send failed at the Socket Level.  The Socket may have been closed abruptly or timed out.";
        const string MsgAborted = "An established connection was aborted by the software in your host machine";
        const string MsgRefused = "No connection could be made because the target machine actively refused it";
        const string MsgNoHost = "No such host is known";
        const string MsgBusy = "Operation in progress.";
        static readonly Encoding Enc = new UTF8Encoding(false);

        Socket ctl, data;                  // control connection; data connection while a transfer runs
        readonly byte[] rbuf = new byte[8192];
        int rpos, rlen, busy;
        bool typeI;                        // TYPE I sent on this login
        volatile bool killed, transferring, abortSent;
        readonly object sendLock = new object();

        public Ftp() { Timeout = 30000; Passive = true; StoreType = StoreType.Replace; }

        public bool Restart { get; set; }
        public int MaxTransferRate { get; set; }
        public int Timeout { get; set; }
        public bool Passive { get; set; }
        public StoreType StoreType { get; set; }
        // Informational only: the callers log in by hand through SendCommand.
        public string Server { get; set; }
        public int ServerPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Account { get; set; }

        public event FtpProgressEventHandler Progress;
        public event SegmentEventHandler Trace;
        public event EventHandler ConnectedChanged;

        /// <summary>True while the control connection is open; a closed peer or a 421 found waiting turns it false.</summary>
        public bool Connected
        {
            get
            {
                if (ctl == null) return false;
                if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return ctl != null;
                try { Drain(); } finally { Volatile.Write(ref busy, 0); }
                return ctl != null;
            }
        }

        int Ms { get { return Timeout <= 0 ? 0 : Timeout < 1000 ? Timeout * 1000 : Timeout; } }

        /// <summary>Opens the control connection and returns the greeting, whatever its code. No login.</summary>
        public Response RawConnect(string host, int port)
        {
            Enter();
            try
            {
                Drop();
                killed = false; typeI = false; rpos = rlen = 0;
                try
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(host, out ip))
                    {
                        IPAddress[] all = Dns.GetHostAddresses(host);
                        ip = Array.Find(all, a => a.AddressFamily == AddressFamily.InterNetwork) ?? all[0];
                    }
                    ctl = Connect(new IPEndPoint(ip, port));
                }
                catch (Exception e) { throw Fail(e, false); }
                Raise(ConnectedChanged, EventArgs.Empty);
                Reply r = Read();
                return new Response(r.Code, r.Text);
            }
            finally { Leave(); }
        }

        /// <summary>Sends one raw line; returns the whole reply (starting with its code); throws on 4xx/5xx.</summary>
        public string SendCommand(string line)
        {
            Enter();
            try
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "REIN" || verb == "USER" || verb == "TYPE") typeI = false;
                return Check(line).Raw;
            }
            finally { Leave(); }
        }

        public Response Invoke(FtpCommand command, string argument)
        {
            Enter();
            try
            {
                Reply r = Check((command == FtpCommand.MakeDirectory ? "MKD " : "REST ") + argument);
                return new Response(r.Code, r.Text);
            }
            finally { Leave(); }
        }

        /// <summary>Uploads a local file (STOR, or APPE when StoreType is Append), resuming when Restart is set.</summary>
        public void Put(string localPath, string remotePath)
        {
            Enter();
            try
            {
                using (var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Binary();
                    long offset = 0;
                    if (Restart)
                    {
                        Reply s = Cmd("SIZE " + remotePath);
                        long n;
                        if (s.Code == 213 && long.TryParse(s.Text.Trim(), out n) && n > 0 && n <= fs.Length) offset = n;
                    }
                    bool append = StoreType == StoreType.Append;
                    Reply rest = Cmd("REST " + (append ? 0 : offset));
                    if (rest.Code >= 400 && offset > 0 && !append) offset = 0;
                    fs.Position = offset;
                    Transfer((append ? "APPE " : "STOR ") + remotePath, remotePath, fs, true, offset);
                }
            }
            finally { Leave(); }
        }

        /// <summary>Downloads a remote file over the local one. On failure no local file is left.</summary>
        public void Get(string remotePath, string localPath)
        {
            Enter();
            bool ok = false;
            try
            {
                Binary();
                Cmd("REST 0");
                using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    Transfer("RETR " + remotePath, remotePath, fs, false, 0);
                ok = true;
            }
            finally
            {
                if (!ok) try { File.Delete(localPath); } catch { }
                Leave();
            }
        }

        public long GetSize(string remotePath)
        {
            Enter();
            try
            {
                Binary();
                Reply r = Check("SIZE " + remotePath);
                long n;
                if (!long.TryParse(r.Text.Trim().Split(' ')[0], out n)) throw Negative("SIZE " + remotePath, r);
                return n;
            }
            finally { Leave(); }
        }

        public void Delete(string remotePath)
        {
            Enter();
            try { Check("DELE " + remotePath); }
            finally { Leave(); }
        }

        /// <summary>Lists "[dir/]pattern": full gives Type, Size and TimeStamp (LIST), otherwise names only (NLST).</summary>
        public Listing List(string spec, bool full)
        {
            Enter();
            try
            {
                string dir = spec ?? "", pattern = null;
                int slash = dir.LastIndexOf('/');
                string last = dir.Substring(slash + 1);
                if (last.IndexOfAny(new[] { '*', '?' }) >= 0)
                {
                    pattern = last;
                    dir = slash < 0 ? "" : slash == 0 ? "/" : dir.Substring(0, slash);
                }
                Regex match = pattern == null ? null : Wildcard(pattern);
                var text = new MemoryStream();
                Transfer((full ? "LIST" : "NLST") + (dir.Length > 0 ? " " + dir : ""), null, text, false, 0);
                var list = new Listing();
                foreach (string raw in Enc.GetString(text.ToArray()).Split('\n'))
                {
                    string line = raw.TrimEnd('\r');
                    ListEntry e = full ? ParseLong(line) : ParseName(line);
                    if (e == null || e.Name == "." || e.Name == ".." || e.Name.Length == 0) continue;
                    if (match == null || match.IsMatch(e.Name)) list.Add(e);
                }
                return list;
            }
            finally { Leave(); }
        }

        /// <summary>QUIT and close; Connected turns false. Does not throw on a dead peer.</summary>
        public void Close()
        {
            Enter();
            try
            {
                if (ctl == null) return;
                try
                {
                    ctl.ReceiveTimeout = Ms > 0 && Ms < 5000 ? Ms : 5000;
                    Send("QUIT");
                    Read();
                }
                catch { }
                Drop();
            }
            finally { Leave(); }
        }

        /// <summary>Hard close of the session, from any thread; a call in progress fails.</summary>
        public void Abort()
        {
            killed = true;
            Drop();
        }

        /// <summary>Cancels the Put/Get/List in progress (ABOR plus a reset data connection); that call then throws.</summary>
        public void AbortTransfer()
        {
            Socket d;
            lock (sendLock)
            {
                d = data;
                if (!transferring || d == null || ctl == null) return;
                abortSent = true;
                try { SendRaw("ABOR"); } catch { }
            }
            Reset(d);
        }

        // ---- transfers ----

        void Transfer(string line, string progressName, Stream local, bool upload, long position)
        {
            Socket listener = null, ds = null;
            abortSent = false;
            try
            {
                if (Passive) ds = OpenPassive(); else listener = OpenActive();
                Send(line);
                Reply r = Read();
                if (r.Code >= 300) throw Negative(line, r);
                if (r.Code >= 200) return;                   // answered without a data transfer
                if (listener != null) ds = Accept(listener);
                data = ds;
                lock (sendLock) transferring = true;
                Exception dataError = null;
                try { Pump(ds, local, upload, progressName, position); }
                catch (Exception e) { dataError = e; }
                lock (sendLock) transferring = false;
                data = null;
                if (dataError == null && !abortSent) { if (upload) try { ds.Shutdown(SocketShutdown.Send); } catch { } ds.Close(); }
                else Reset(ds);
                ds = null;
                Reply done = Read();
                if (abortSent)
                {
                    try { Read(); } catch { }                // the reply to ABOR itself
                    throw Negative(line, done.Code >= 400 ? done : new Reply(426, "Transfer aborted.\r\n", "426 Transfer aborted.\r\n"));
                }
                if (done.Code >= 400) throw Negative(line, done);
                if (dataError != null) throw Fail(dataError, upload);
            }
            finally
            {
                lock (sendLock) transferring = false;
                data = null;
                if (ds != null) Reset(ds);
                if (listener != null) try { listener.Close(); } catch { }
            }
        }

        void Pump(Socket ds, Stream local, bool upload, string name, long position)
        {
            int rate = MaxTransferRate;
            var buf = new byte[rate > 0 ? Math.Max(1024, Math.Min(32768, rate / 8)) : 32768];
            var clock = Stopwatch.StartNew();
            long moved = 0;
            while (!abortSent)
            {
                int n;
                if (upload)
                {
                    n = local.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    for (int sent = 0; sent < n; ) sent += ds.Send(buf, sent, n - sent, SocketFlags.None);
                }
                else
                {
                    n = ds.Receive(buf);
                    if (n <= 0) break;
                    local.Write(buf, 0, n);
                }
                moved += n; position += n;
                if (rate > 0)
                {
                    long wait = moved * 1000 / rate - clock.ElapsedMilliseconds;
                    if (wait > 0) Thread.Sleep((int)Math.Min(wait, 5000));
                }
                if (name != null) RaiseProgress(new FtpProgressEventArgs(name, FtpFileStatus.StatusTransferring, position));
            }
        }

        Socket OpenPassive()
        {
            Reply r = Check("PASV");
            Match m = Regex.Match(r.Text, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
            if (r.Code != 227 || !m.Success) throw Negative("PASV", r);
            int port = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);
            try { return Connect(new IPEndPoint(((IPEndPoint)ctl.RemoteEndPoint).Address, port)); }
            catch (Exception e) { throw Fail(e, false); }
        }

        Socket OpenActive()
        {
            IPAddress ip = ((IPEndPoint)ctl.LocalEndPoint).Address;
            var l = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                l.Bind(new IPEndPoint(ip, 0));
                l.Listen(1);
                int port = ((IPEndPoint)l.LocalEndPoint).Port;
                byte[] b = ip.GetAddressBytes();
                Check(string.Format("PORT {0},{1},{2},{3},{4},{5}", b[0], b[1], b[2], b[3], port >> 8, port & 255));
                return l;
            }
            catch { l.Close(); throw; }
        }

        Socket Accept(Socket listener)
        {
            try
            {
                if (!listener.Poll(Ms > 0 ? (int)Math.Min(Ms * 1000L, int.MaxValue) : -1, SelectMode.SelectRead))
                    throw new SocketException((int)SocketError.TimedOut);
                Socket s = listener.Accept();
                s.ReceiveTimeout = s.SendTimeout = Ms;
                return s;
            }
            catch (Exception e) { throw Fail(e, false); }
        }

        Socket Connect(IPEndPoint ep)
        {
            var s = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult ar = s.BeginConnect(ep, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(Ms > 0 ? Ms : -1)) throw new SocketException((int)SocketError.TimedOut);
                s.EndConnect(ar);
                s.NoDelay = true;
                s.ReceiveTimeout = s.SendTimeout = Ms;
                return s;
            }
            catch { s.Close(); throw; }
        }

        static void Reset(Socket s)
        {
            if (s == null) return;
            try { s.LingerState = new LingerOption(true, 0); } catch { }
            try { s.Close(); } catch { }
        }

        // ---- listings ----

        static readonly Regex LongLine = new Regex(
            @"^([\-dlbcps])\S{9}\S*\s+\d+\s+\S+\s+\S+\s+(\d+)\s+([A-Za-z]{3})\s+(\d{1,2})\s+(\d{1,2}:\d{2}|\d{4})\s(.+)$");

        static ListEntry ParseLong(string line)
        {
            Match m = LongLine.Match(line);
            if (!m.Success) return null;
            string name = m.Groups[6].Value;
            if (m.Groups[1].Value == "l" && name.Contains(" -> ")) name = name.Substring(0, name.IndexOf(" -> "));
            return new ListEntry
            {
                Name = name,
                Size = long.Parse(m.Groups[2].Value),
                Type = m.Groups[1].Value == "d" ? EntryType.Directory : EntryType.File,
                TimeStamp = m.Groups[3].Value + " " + m.Groups[4].Value.PadLeft(2, '0') + " " + m.Groups[5].Value
            };
        }

        static ListEntry ParseName(string line)
        {
            string name = line.Trim();
            name = name.Substring(name.LastIndexOf('/') + 1);
            return new ListEntry { Name = name, Size = 0, TimeStamp = "", Type = name.Contains(".") ? EntryType.File : EntryType.Directory };
        }

        static Regex Wildcard(string pattern)
        {
            Func<string, string> rx = p => Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".");
            string body = pattern.EndsWith(".*") ? rx(pattern.Substring(0, pattern.Length - 2)) + @"(\..*)?" : rx(pattern);
            return new Regex("^" + body + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // ---- control connection ----

        class Reply
        {
            public Reply(int code, string text, string raw) { Code = code; Text = text; Raw = raw; }
            public int Code; public string Text, Raw;
            public string Last { get { string[] l = Raw.TrimEnd('\r', '\n').Split('\n'); return l[l.Length - 1].TrimEnd('\r'); } }
        }

        void Enter()
        {
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) throw new InvalidOperationException(MsgBusy);
            try
            {
                Drain();
                Socket s = ctl;
                if (s != null) s.ReceiveTimeout = s.SendTimeout = Ms;
            }
            catch { Leave(); throw; }
        }

        void Leave() { Volatile.Write(ref busy, 0); }

        void Binary()
        {
            if (!typeI) { Check("TYPE I"); typeI = true; }
        }

        Reply Check(string line)
        {
            Reply r = Cmd(line);
            if (r.Code >= 400) throw Negative(line, r);
            return r;
        }

        Reply Cmd(string line) { Send(line); return Read(); }

        void Send(string line) { lock (sendLock) SendRaw(line); }

        void SendRaw(string line)
        {
            Socket s = ctl;
            if (s == null) throw new IOException(MsgClosed);
            byte[] b = Enc.GetBytes(line + "\r\n");
            try { for (int sent = 0; sent < b.Length; ) sent += s.Send(b, sent, b.Length - sent, SocketFlags.None); }
            catch (Exception e) { Exception x = Fail(e, true); Drop(); throw x; }
            RaiseTrace(b.Length > 5 && line.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase) ? Enc.GetBytes("PASS ********\r\n") : b, true);
        }

        Reply Read()
        {
            var raw = new MemoryStream();
            string first = ReadLine(raw);
            int code;
            if (first.Length < 3 || !int.TryParse(first.Substring(0, 3), out code))
            {
                Drop();
                throw new IOException("Invalid reply from server: " + first);
            }
            var text = new StringBuilder(first.Length > 4 ? first.Substring(4) : "").Append("\r\n");
            if (first.Length > 3 && first[3] == '-')
            {
                string prefix = first.Substring(0, 3), l;
                do
                {
                    l = ReadLine(raw);
                    text.Append(l.StartsWith(prefix) && l.Length >= 4 ? l.Substring(4) : l).Append("\r\n");
                } while (!(l.StartsWith(prefix) && (l.Length == 3 || l[3] == ' ')));
            }
            byte[] bytes = raw.ToArray();
            RaiseTrace(bytes, false);
            return new Reply(code, text.ToString(), Enc.GetString(bytes));
        }

        string ReadLine(MemoryStream raw)
        {
            var line = new MemoryStream();
            while (true)
            {
                if (rpos >= rlen)
                {
                    Socket s = ctl;
                    if (s == null) throw new IOException(killed ? MsgAborted : MsgClosed);
                    int n;
                    try { n = s.Receive(rbuf); }
                    catch (Exception e) { Exception x = Fail(e, false); Drop(); throw x; }
                    if (n <= 0) { Drop(); throw new IOException(killed ? MsgAborted : MsgClosed); }
                    rpos = 0; rlen = n;
                }
                byte b = rbuf[rpos++];
                raw.WriteByte(b);
                if (b == (byte)'\n') return Enc.GetString(line.ToArray()).TrimEnd('\r');
                line.WriteByte(b);
            }
        }

        /// <summary>Discards replies nobody asked for; EOF or a 421 means the server ended the session.</summary>
        void Drain()
        {
            rpos = rlen = 0;
            Socket s = ctl;
            try
            {
                while (s != null && s.Poll(0, SelectMode.SelectRead))
                {
                    int n = s.Receive(rbuf);
                    if (n <= 0) { Drop(); return; }
                    RaiseTrace(rbuf, 0, n, false);
                    if (Regex.IsMatch(Enc.GetString(rbuf, 0, n), @"(^|\n)421[ -]")) { Drop(); return; }
                }
            }
            catch { Drop(); }
        }

        void Drop()
        {
            Reset(Interlocked.Exchange(ref data, null));
            Socket c = Interlocked.Exchange(ref ctl, null);
            if (c == null) return;
            typeI = false;
            try { c.Close(); } catch { }
            Raise(ConnectedChanged, EventArgs.Empty);
        }

        static Exception Negative(string line, Reply r)
        {
            if (line.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase)) line = "PASS ********";
            return new Exception("Request: " + line + "\r\nResponse: " + r.Last);
        }

        /// <summary>Carries a socket failure in the Windows wording the callers compare.</summary>
        Exception Fail(Exception e, bool sending)
        {
            var se = e as SocketException ?? e.InnerException as SocketException;
            string m;
            if (killed || e is ObjectDisposedException) m = MsgAborted;
            else if (se == null) m = e.Message;
            else switch (se.SocketErrorCode)
            {
                case SocketError.TimedOut: case SocketError.WouldBlock: m = MsgTimeout; break;
                case SocketError.ConnectionReset: m = MsgReset; break;
                case SocketError.ConnectionAborted: case SocketError.Interrupted: case SocketError.OperationAborted: m = MsgAborted; break;
                case SocketError.ConnectionRefused: m = MsgRefused; break;
                case SocketError.HostNotFound: case SocketError.NoData: case SocketError.TryAgain: m = MsgNoHost; break;
                default: m = sending ? MsgSend : se.Message; break;
            }
            return new IOException(m, e);
        }

        // ---- events ----

        void RaiseTrace(byte[] b, bool sent) { RaiseTrace(b, 0, b.Length, sent); }

        void RaiseTrace(byte[] b, int offset, int count, bool sent)
        {
            SegmentEventHandler h = Trace;
            if (h == null) return;
            var e = new SegmentEventArgs(new Segment(b, offset, count, sent));
            foreach (SegmentEventHandler d in h.GetInvocationList()) try { d(this, e); } catch { }
        }

        void RaiseProgress(FtpProgressEventArgs e)
        {
            FtpProgressEventHandler h = Progress;
            if (h == null) return;
            foreach (FtpProgressEventHandler d in h.GetInvocationList()) try { d(this, e); } catch { }
        }

        void Raise(EventHandler h, EventArgs e)
        {
            if (h == null) return;
            foreach (EventHandler d in h.GetInvocationList()) try { d(this, e); } catch { }
        }
    }
}
