-- Schema of the databases VelreVel.TransferLibrary reads and writes, in the SQLite form the Jet and SQL Server
-- stand-ins run (stubs/Data). One file for all databases: run it on every database file a caller creates
-- (DataStandIns.SqliteStandIn.CreateDatabase(file, File.ReadAllText("Schema.sql"))):
--   Jet files (Data Source = the file): temp/prep DB SR_TempDBLocation\SR_TempDBName, batch DB
--     Batch_MDBPath\Batch_MDBName, catalogue DB MDBPath\MDBName, DBTemp registry behind ST_DBTempConnString;
--   SQL Server files <SQLServerName>/<database>.db: temp DB <SqlTempDatabaseName>.db, catalogue RBBACKUP.db.
-- Types as the code reads them: INTEGER/BIGINT -> Int64, INT -> Int32, BOOLEAN -> Boolean, TEXT -> String.
-- Dates are TEXT (the code sends and reads them as strings). ProcessStage, Split.Status and DBNames.Status are
-- text; BTemp.Status is a number. Numbers default to 0 because the code converts them without null checks.
-- The SQL temp table is named by the caller (SqlTempTableName); this schema gives it the fixed name
-- [SqlTempCatalog]: set SqlTempTableName = "SqlTempCatalog", or copy its CREATE TABLE under another name.

-- Temp/prep and batch DB (Jet): files waiting for transfer. ProcessStage '2'/'4' ready, '5' retry.
CREATE TABLE IF NOT EXISTS [Catalog_Temp] (
  [ID] INTEGER PRIMARY KEY AUTOINCREMENT, [CatID] BIGINT DEFAULT 0, [SetNameID] INT DEFAULT 0,
  [DateStamp] TEXT, [Extension] TEXT, [File] TEXT, [Restore] INT DEFAULT 0, [Status] INT DEFAULT 0,
  [Attributes] TEXT, [Filename] TEXT, [StoreMethod] INT DEFAULT 0, [StoreName] TEXT, [LongPathID] INT DEFAULT 0,
  [OrigSize] BIGINT DEFAULT 0, [PrepSize] BIGINT DEFAULT 0, [PrepResult] INT DEFAULT 0, [TrfResult] INT DEFAULT 0,
  [EncryptMethod] INT DEFAULT 0, [SubFolder] TEXT, [Patch] INT DEFAULT 0, [PatchName] TEXT, [FullPFolder] TEXT,
  [Plugin] TEXT, [ExchFileName] TEXT, [BackupLocation] TEXT, [DependentFolder] TEXT, [DependentSN] TEXT,
  [ModifiedDate] TEXT, [PatchResult] INT DEFAULT 0, [LPathID] INT DEFAULT 0, [PartialPurge] TEXT,
  [ProcessStage] TEXT, [Split] BOOLEAN NOT NULL DEFAULT 0, [BitBackupModule] INT DEFAULT 0,
  [SplitCount] INT DEFAULT 0, [CloudBackupLocation] TEXT, [S3ID] INT DEFAULT 0, [ODID] INT DEFAULT 0,
  [GDID] INT DEFAULT 0, [OneDriveFileID] TEXT, [GoogleDriveFileID] TEXT, [BBCatID] BIGINT, [BBOrigName] TEXT);

-- Temp DB (SQL Server): the caller's SqlTempTableName table. Catalog_Temp's columns without CatID (its
-- split chunks use ID), plus the scan/prep flags and the bit-backup patch columns.
CREATE TABLE IF NOT EXISTS [SqlTempCatalog] (
  [ID] INTEGER PRIMARY KEY AUTOINCREMENT, [SetNameID] INT DEFAULT 0,
  [DateStamp] TEXT, [Extension] TEXT, [File] TEXT, [Restore] INT DEFAULT 0, [Status] INT DEFAULT 0,
  [Attributes] TEXT, [Filename] TEXT, [StoreMethod] INT DEFAULT 0, [StoreName] TEXT, [LongPathID] INT DEFAULT 0,
  [OrigSize] BIGINT DEFAULT 0, [PrepSize] BIGINT DEFAULT 0, [PrepResult] INT DEFAULT 0, [TrfResult] INT DEFAULT 0,
  [EncryptMethod] INT DEFAULT 0, [SubFolder] TEXT, [Patch] INT DEFAULT 0, [PatchName] TEXT, [FullPFolder] TEXT,
  [Plugin] TEXT, [ExchFileName] TEXT, [BackupLocation] TEXT, [DependentFolder] TEXT, [DependentSN] TEXT,
  [ModifiedDate] TEXT, [PatchResult] INT DEFAULT 0, [LPathID] INT DEFAULT 0, [PartialPurge] TEXT,
  [ProcessStage] TEXT, [Split] BOOLEAN NOT NULL DEFAULT 0, [BitBackupModule] INT DEFAULT 0,
  [SplitCount] INT DEFAULT 0, [CloudBackupLocation] TEXT, [S3ID] INT DEFAULT 0, [ODID] INT DEFAULT 0,
  [GDID] INT DEFAULT 0, [OneDriveFileID] TEXT, [GoogleDriveFileID] TEXT, [BBCatID] BIGINT, [BBOrigName] TEXT,
  [IsScan] BOOLEAN NOT NULL DEFAULT 0, [IsPrep] BOOLEAN NOT NULL DEFAULT 0, [BasePatchName] TEXT,
  [PatchCount] INT DEFAULT 0, [PatchStatus] INT DEFAULT 0, [LastBaseName] TEXT);

-- Temp DB: chunks of a split file; CatID = Catalog_Temp.CatID (Jet) or the SQL temp row's ID. Status '3' = sent.
CREATE TABLE IF NOT EXISTS [Split] (
  [SplitID] INTEGER PRIMARY KEY AUTOINCREMENT, [CatID] BIGINT DEFAULT 0, [StoreName] TEXT, [SplitName] TEXT,
  [SplitSize] BIGINT DEFAULT 0, [SplitType] TEXT, [CreatedDate] TEXT, [GoogleDriveFileID] TEXT,
  [OneDriveFileID] TEXT, [Status] TEXT DEFAULT '0');

-- Temp DB (read, with LastBaseName) and catalogue DB (written): bit-level backup patches.
CREATE TABLE IF NOT EXISTS [Patch] (
  [ID] INTEGER PRIMARY KEY AUTOINCREMENT, [SetNameID] INT DEFAULT 0, [CatalogID] BIGINT DEFAULT 0,
  [FileName] TEXT, [BasePatchName] TEXT, [LastBaseName] TEXT, [PatchCount] INT DEFAULT 0, [PatchStatus] INT DEFAULT 0);

-- Catalogue DB (Jet MDBPath\MDBName or SQL RBBACKUP): files on the vault. Also counted in the Jet temp DB.
CREATE TABLE IF NOT EXISTS [Catalog] (
  [ID] INTEGER PRIMARY KEY AUTOINCREMENT, [DateStamp] TEXT, [SetNameID] INT DEFAULT 0, [Extension] TEXT,
  [File] TEXT, [Restore] INT DEFAULT 0, [Status] INT DEFAULT 0, [Attributes] TEXT, [Filename] TEXT,
  [StoreMethod] INT DEFAULT 0, [StoreName] TEXT, [LongPathID] INT DEFAULT 0, [OrigSize] BIGINT DEFAULT 0,
  [PrepSize] BIGINT DEFAULT 0, [PrepResult] INT DEFAULT 0, [TrfResult] INT DEFAULT 0, [EncryptMethod] INT DEFAULT 0,
  [SubFolder] TEXT, [Patch] INT DEFAULT 0, [PatchName] TEXT, [FullPFolder] TEXT, [Plugin] TEXT,
  [BackupLocation] TEXT, [DependentFolder] TEXT, [DependentSN] TEXT, [ModifiedDate] TEXT,
  [PatchResult] INT DEFAULT 0, [LPathID] INT DEFAULT 0, [PartialPurge] TEXT, [ProcessStage] TEXT,
  [FileIndex] INT DEFAULT 0, [FileVersion] TEXT, [Split] BOOLEAN NOT NULL DEFAULT 0, [BitBackupModule] INT DEFAULT 0,
  [SplitCount] INT DEFAULT 0, [CloudBackupLocation] TEXT, [S3ID] INT DEFAULT 0, [ODID] INT DEFAULT 0,
  [GDID] INT DEFAULT 0, [OneDriveFileID] TEXT, [GoogleDriveFileID] TEXT, [BBCatID] BIGINT DEFAULT 0);

-- Catalogue DB: the chunks of a split file once all are on the vault (every value arrives quoted).
CREATE TABLE IF NOT EXISTS [SPLIT_DATA] (
  [ID] INTEGER PRIMARY KEY AUTOINCREMENT, [CatID] BIGINT DEFAULT 0, [SplitName] TEXT, [StoreName] TEXT,
  [SplitSize] BIGINT DEFAULT 0, [SplitType] TEXT, [CreatedDate] TEXT, [GoogleDriveFileID] TEXT, [OneDriveFileID] TEXT);

-- Catalogue DB: per-file errors (ExcepCode 404 not in cache, 504 integrity failed, 604 retries exhausted).
CREATE TABLE IF NOT EXISTS [BackupAuditLog] (
  [ID] INTEGER PRIMARY KEY AUTOINCREMENT, [DateStamp] TEXT, [SetNameID] INT DEFAULT 0, [Extension] TEXT,
  [File] TEXT, [Filename] TEXT, [Exception] TEXT, [ExcepCode] INT DEFAULT 0, [Status] INT DEFAULT 0);

-- Catalogue DB: vault account (GetFTPDetails).
CREATE TABLE IF NOT EXISTS [Preferences] (
  [FTPLogin] TEXT, [FTPPassword] TEXT, [ServerURL] TEXT, [FTPPort] TEXT, [Authentication] TEXT, [TempPath] TEXT);

-- Catalogue DB: real paths longer than 256 characters; ID = the temp row's LPathID.
CREATE TABLE IF NOT EXISTS [LongPath] ([ID] INTEGER PRIMARY KEY, [FileName] TEXT);

-- Catalogue DB: block-backup catalogue; ID = the temp row's BBCatID.
CREATE TABLE IF NOT EXISTS [BBCatalog] (
  [ID] INTEGER PRIMARY KEY, [TotalChunckCount] INT DEFAULT 0, [TotalChunckTransferCount] INT DEFAULT 0,
  [OrigName] TEXT, [Status] INT DEFAULT 0);

-- DBTemp registry (Jet, ST_DBTempConnString): Status '4' complete, '5' incomplete.
CREATE TABLE IF NOT EXISTS [DBNames] ([DBName] TEXT, [Status] TEXT);

-- BTemp registry (SQL RBBACKUP): Status 4 complete, 5 incomplete.
CREATE TABLE IF NOT EXISTS [BTemp] ([DBName] TEXT, [TableName] TEXT, [Status] INT DEFAULT 0);

-- Stored procedures of the SQL Server stand-in: Body is SQLite SQL with the @parameters; a final result set whose
-- columns are all named [@x] sets the output parameters @x.
CREATE TABLE IF NOT EXISTS [__procedures] ([Name] TEXT PRIMARY KEY COLLATE NOCASE, [Body] TEXT NOT NULL);

-- Catalog_Insert_SP: inserts one Catalog row; output @ID = the new Catalog ID.
INSERT OR REPLACE INTO [__procedures] ([Name], [Body]) VALUES ('Catalog_Insert_SP', '
INSERT INTO [Catalog] ([DateStamp], [SetNameID], [Extension], [File], [Restore], [Status], [Attributes], [Filename],
  [StoreMethod], [StoreName], [LongPathID], [OrigSize], [PrepSize], [PrepResult], [TrfResult], [EncryptMethod],
  [SubFolder], [Patch], [PatchName], [FullPFolder], [Plugin], [BackupLocation], [DependentFolder], [DependentSN],
  [ModifiedDate], [PatchResult], [LPathID], [PartialPurge], [ProcessStage], [FileIndex], [FileVersion], [Split],
  [BitBackupModule], [SplitCount], [CloudBackupLocation], [S3ID], [ODID], [GDID], [OneDriveFileID],
  [GoogleDriveFileID], [BBCatID])
VALUES (@_DateStamp, @_SetNameID, @_Extension, @_File, @_Restore, @_Status, @_Attributes, @_Filename,
  @_StoreMethod, @_StoreName, @_LongPathID, @_OrigSize, @_PrepSize, @_PrepResult, @_TrfResult, @_EncryptMethod,
  @_SubFolder, @_Patch, @_PatchName, @_FullPFolder, @_Plugin, @_BackupLocation, @_DependentFolder, @_DependentSN,
  @_ModifiedDate, @_PatchResult, @_LPathID, @_PartialPurge, @_ProcessStage, @_FileIndex, @_FileVersion, @_Split,
  @_BitBackupModule, @_SplitCount, @_CloudBackupLocation, @_S3ID, @_ODID, @_GDID, @_OneDriveFileID,
  @_GoogleDriveFileID, @_BBCatID);
SELECT last_insert_rowid() AS [@ID];');
