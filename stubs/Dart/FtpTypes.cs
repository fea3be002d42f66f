// Stand-in replacing the commercial Dart PowerTCP Ftp library (Dart.PowerTCP.Ftp), written from the
// library's call sites in src/ (shared/notes/ftp.md), not from the vendor's documentation.
// This file: the types the code names besides the Ftp class itself (see Ftp.cs).
using System;
using System.Collections;

namespace Dart.PowerTCP.Ftp
{
    public enum EntryType { File, Directory }          // ToString() gives "File" / "Directory"
    public enum StoreType { Replace, Append }          // STOR / APPE
    public enum FtpCommand { MakeDirectory, OptionsRestart } // MKD <arg> / REST <arg>
    public enum FtpFileStatus { StatusTransferring }

    /// <summary>A server reply: Code, and Text = the reply text after the code, each line ending in CRLF.</summary>
    public class Response
    {
        public Response(int code, string text) { Code = code; Text = text; }
        public int Code { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>One entry of a listing: a bare name (no path).</summary>
    public class ListEntry
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public EntryType Type { get; set; }
        /// <summary>Single-spaced "Mon DD HH:MM" or "Mon DD YYYY"; "" when unknown (names-only listings).</summary>
        public string TimeStamp { get; set; }
    }

    /// <summary>The entries of a listing (ListEntry items), an ArrayList.</summary>
    public class Listing : ArrayList { }

    /// <summary>Bytes that went over the control connection; Sent tells the direction.</summary>
    public class Segment
    {
        public Segment(byte[] buffer, int offset, int count, bool sent) { Buffer = buffer; Offset = offset; Count = count; Sent = sent; }
        public byte[] Buffer { get; private set; }
        public int Offset { get; private set; }
        public int Count { get; private set; }
        public bool Sent { get; private set; }
    }

    public class SegmentEventArgs : EventArgs
    {
        public SegmentEventArgs(Segment segment) { Segment = segment; }
        public Segment Segment { get; private set; }
    }
    public delegate void SegmentEventHandler(object sender, SegmentEventArgs e);

    /// <summary>FileName is the remote name as given to Put/Get; Position the bytes of the file done so far
    /// (a resumed upload counts from its restart offset).</summary>
    public class FtpProgressEventArgs : EventArgs
    {
        public FtpProgressEventArgs(string fileName, FtpFileStatus status, long position) { FileName = fileName; Status = status; Position = position; }
        public string FileName { get; private set; }
        public FtpFileStatus Status { get; private set; }
        public long Position { get; private set; }
    }
    public delegate void FtpProgressEventHandler(object sender, FtpProgressEventArgs e);
}
