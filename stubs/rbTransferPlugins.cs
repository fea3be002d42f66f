// Stand-in for rbTransferPlugins, the maker's cloud plug-in library (Amazon S3 / Wasabi, Google Drive),
// which cannot be obtained. Only the members VelreVel's FileTransfer() calls are here.
// S3/Wasabi: a real upload through AWSSDK.S3 to rbAWSBucketName, key "<FtpUsernName>/<subFolder>/<destFileName>"
// (empty parts left out); rbAWSRegionEndpoint is a region name ("us-east-1") or an endpoint URL (Wasabi, a local S3).
// Google Drive: no Drive here, so a local stand-in: a folder tree "<GoogleDriveJasonName>.drive" beside the json file,
// items under their real names, Guid IDs kept in "<...>.drive/.ids" (one "id<TAB>relative/path" a line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace rbTransferPlugins
{
    public class rbTransferPlugin
    {
        public static string ClientVersion, DebugLog, BackupLog, SessionLog, GoogleDriveJasonName;
        public static string rbAWSAccessKey, rbAWSSecretKey, rbAWSRegionEndpoint, rbAWSBucketName, FtpUsernName;
        public static int LogLevel;
        public static long LogSize;

        // sourcePath: the local file to send; destFileName: its store name; subFolder: the backup sub folder.
        public bool TransferUtilityUploadFileToAwsS3(string destFileName, string sourcePath, string subFolder, string orgFilename)
        {
            var fi = new FileInfo(sourcePath ?? "");
            if (!fi.Exists || string.IsNullOrEmpty(rbAWSBucketName)) return false;
            if (string.IsNullOrEmpty(destFileName)) destFileName = fi.Name;
            string key = string.Join("/", new[] { FtpUsernName, subFolder, destFileName }
                .Select(p => (p ?? "").Replace('\\', '/').Trim('/')).Where(p => p.Length > 0));

            var config = new AmazonS3Config();
            string ep = (rbAWSRegionEndpoint ?? "").Trim();
            if (ep.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || ep.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                config.ServiceURL = ep;
                config.ForcePathStyle = true;
                // S3-compatible stores (Wasabi, local ones) may not take the SDK's default trailing checksums.
                config.RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED;
            }
            else
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(ep.Length > 0 ? ep : "us-east-1");

            using (var client = new AmazonS3Client(rbAWSAccessKey, rbAWSSecretKey, config))
            {
                using (var tu = new TransferUtility(client))
                    tu.Upload(fi.FullName, rbAWSBucketName, key);
                var meta = client.GetObjectMetadata(rbAWSBucketName, key);
                return meta.ContentLength == fi.Length;
            }
        }

        // ---- Google Drive stand-in ----

        public string GoogleDriveCheckFileOrFolderExists(string name, bool isFolder, string parentId)
        {
            string root = DriveRoot(), rel = ChildPath(root, parentId, name);
            if (rel == null) return "";
            string full = Path.Combine(root, rel);
            bool there = isFolder ? Directory.Exists(full) : File.Exists(full);
            return there ? IdOf(root, rel) : "";
        }

        public string GoogleDriveCreateFolder(string name, string parentId)
        {
            string root = DriveRoot(), rel = ChildPath(root, parentId, name);
            if (rel == null) return "";
            Directory.CreateDirectory(Path.Combine(root, rel));
            return IdOf(root, rel);
        }

        public string UploadFileToGoogleDrive(string folderId, string destFileName, string sourcePath, string orgFilename)
        {
            if (!File.Exists(sourcePath ?? "")) return "";
            string root = DriveRoot();
            string rel = ChildPath(root, folderId, string.IsNullOrEmpty(destFileName) ? Path.GetFileName(sourcePath) : destFileName);
            if (rel == null) return "";
            string full = Path.Combine(root, rel);
            if (Directory.Exists(full)) return "";
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.Copy(sourcePath, full, true);
            return new FileInfo(full).Length == new FileInfo(sourcePath).Length ? IdOf(root, rel) : "";
        }

        static string DriveRoot()
        {
            if (string.IsNullOrEmpty(GoogleDriveJasonName)) return null;
            string root = Path.GetFullPath(GoogleDriveJasonName) + ".drive";
            Directory.CreateDirectory(root);
            return root;
        }

        // Relative path of item "name" under the folder parentId (empty or unknown id: the root); null if unusable.
        static string ChildPath(string root, string parentId, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\' }))
                name = name.Replace(c, '_');
            if (name == "." || name == ".." || name == ".ids") return null;
            string parent = "";
            if (!string.IsNullOrEmpty(parentId))
            {
                string p = ReadIds(root).Where(kv => kv.Key == parentId).Select(kv => kv.Value).FirstOrDefault();
                if (p != null && Directory.Exists(Path.Combine(root, p))) parent = p;
            }
            return parent.Length == 0 ? name : parent + "/" + name;
        }

        // The ID of the item at rel; a new Guid-based one is recorded if it has none yet.
        static string IdOf(string root, string rel)
        {
            string id = ReadIds(root).Where(kv => kv.Value == rel).Select(kv => kv.Key).FirstOrDefault();
            if (id != null) return id;
            id = Guid.NewGuid().ToString("N");
            File.AppendAllText(Path.Combine(root, ".ids"), id + "\t" + rel + Environment.NewLine);
            return id;
        }

        static List<KeyValuePair<string, string>> ReadIds(string root)
        {
            string f = Path.Combine(root, ".ids");
            if (!File.Exists(f)) return new List<KeyValuePair<string, string>>();
            return File.ReadAllLines(f).Select(l => l.Split('\t')).Where(a => a.Length == 2)
                .Select(a => new KeyValuePair<string, string>(a[0], a[1])).ToList();
        }
    }
}
