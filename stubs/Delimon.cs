// Stand-in for Delimon.Win32.IO (a Windows long-path wrapper over kernel32): the members
// TransferLibrary calls, handed on to System.IO, returning the bools its callers test.
namespace Delimon.Win32.IO
{
    [System.Flags]
    public enum FileAttributes
    {
        Archive = 0x20
    }

    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static bool Delete(string path)
        {
            if (!System.IO.File.Exists(path)) return false;
            System.IO.File.Delete(path);
            return !System.IO.File.Exists(path);
        }

        public static FileAttributes GetAttributes(string path)
        {
            return (FileAttributes)System.IO.File.GetAttributes(path);
        }

        public static void SetAttributes(string path, FileAttributes attributes)
        {
            System.IO.File.SetAttributes(path, (System.IO.FileAttributes)attributes);
        }
    }

    public static class Directory
    {
        // False, not an exception, when the folder is missing or not empty.
        public static bool Delete(string path)
        {
            return Delete(path, false);
        }

        public static bool Delete(string path, bool recursive)
        {
            if (!System.IO.Directory.Exists(path)) return false;
            if (!recursive && System.IO.Directory.GetFileSystemEntries(path).Length > 0) return false;
            System.IO.Directory.Delete(path, recursive);
            return true;
        }
    }
}
