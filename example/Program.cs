// The backup client's part of the main job: prepared files and their Catalog_Temp rows in a Jet temporary
// database, a Jet catalogue, then StartTransferThread until the session is complete.
// Usage: Example.exe <vault host> <vault port> <work folder>   (example/run.sh starts the vault stand-in)
using System;
using System.Data;
using System.IO;
using System.Threading;
using DataStandIns;
using VelreVel;

class Program
{
    /// <summary>
    /// Needs three arguments (vault host, vault port, work folder); a missing one throws
    /// IndexOutOfRangeException at the next line, before any file is written.
    /// </summary>
    static void Main(string[] args)
    {
        string dir = Directory.CreateDirectory(args[2]).FullName;
        string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
        // The same schema text is applied to all three files, and the config below points at each
        // of them: RBCatalog.mdb through MDBName, Temp.mdb through SR_TempDBName, and DBTemp.mdb
        // through ST_DBTempConnString.
        foreach (string db in new[] { "Temp.mdb", "RBCatalog.mdb", "DBTemp.mdb" }) SqliteStandIn.CreateDatabase(Path.Combine(dir, db), schema);
        SqliteStandIn.Execute(Path.Combine(dir, "DBTemp.mdb"), "INSERT INTO [DBNames] VALUES ('Temp.mdb', '1')");
        File.WriteAllText(Path.Combine(dir, "%session$info.ini"), "[Session]\r\n");
        // Each name gets a prepared file under cache/DOCS and a matching Catalog_Temp row whose
        // StoreName and SubFolder point at that file.
        foreach (string name in new[] { "report.rbz", "photo.rbz", "notes.rbz" })
        {
            string content = "prepared contents of " + name;
            Directory.CreateDirectory(Path.Combine(dir, "cache", "DOCS"));
            File.WriteAllText(Path.Combine(dir, "cache", "DOCS", name), content);
            // PrepSize is the content length and equals the file's byte count, since
            // File.WriteAllText writes this ASCII text as UTF-8 without a BOM; OrigSize is three
            // times that. For report.rbz the content is 31 characters, so PrepSize is 31 and
            // OrigSize is 93.
            SqliteStandIn.Execute(Path.Combine(dir, "Temp.mdb"), "INSERT INTO [Catalog_Temp] ([SetNameID], [DateStamp], [Extension], [File], [Filename], [StoreName], [SubFolder], [OrigSize], [PrepSize], [ProcessStage], [Attributes], [ModifiedDate]) "
                + "VALUES (1, '2024-01-02 10:00:00', 'doc', '" + name + "', 'C:\\Users\\me\\" + name + "', '" + name + "', 'DOCS', " + content.Length * 3 + ", " + content.Length + ", '2', 'A', '2024-01-01 09:00:00')");
        }

        TransferLibrary lib = new TransferLibrary
        {
            serverURL = args[0], ServerPort = args[1], Username = "alice", Password = "secret", AccountGroup = "home",
            Version = "8.2.0", ST_LOGFolder = dir, ST_LogSize = 1 << 24, BackupLogPath = Path.Combine(dir, "backup.log"),
            IsRestore = true, ST_OverrideHS = true, ST_UsePassive = true, ST_VerifyFileinServer = true,
            SetID = 1, DBType = 0, MDBPath = dir, MDBName = "RBCatalog.mdb", SR_TempDBLocation = dir, SR_TempDBName = "Temp.mdb",
            SR_TemPath = Path.Combine(dir, "cache"), isPrepCompleted = true,
            ST_DBTempConnString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.Combine(dir, "DBTemp.mdb")
        };
        // At most ten batches run. The loop stops early once TransCompleted is true, so a session
        // that never completes ends after the tenth round.
        for (int batch = 1; !lib.TransCompleted && batch <= 10; batch++)
        {
            lib.StartTransferThread();
            while (lib.ST_TransferStatus == "Running") Thread.Sleep(100);
            Console.WriteLine("batch {0}: ST_TransferStatus={1} BatchStatus={2} TransCompleted={3}", batch, lib.ST_TransferStatus, lib.BatchStatus, lib.TransCompleted);
        }
        Console.WriteLine("FilesTransferred={0} BytesTransferred={1} BytesPrepared={2} FilesNotTransferred={3} LoginRcdID={4}",
            lib.FilesTransferred, lib.BytesTransferred, lib.BytesPrepared, lib.FilesNotTransferred, lib.ST_LoginRcdID);
        // Lists the [Catalog] rows of RBCatalog.mdb after the batches, which is the file that
        // MDBPath and MDBName name.
        foreach (DataRow row in SqliteStandIn.Query(Path.Combine(dir, "RBCatalog.mdb"), "SELECT [ID], [SubFolder], [StoreName], [PrepSize], [Filename] FROM [Catalog]").Rows)
            Console.WriteLine("Catalog: {0} /{1}/{2} {3} bytes ({4})", row[0], row[1], row[2], row[3], row[4]);
    }
}
