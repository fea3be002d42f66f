using System;
using System.IO;
using DataStandIns;

namespace VelreVel.Tests
{
    static class TestHelpers
    {
        public static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "velrevel-" + Path.GetRandomFileName())).FullName;
        }

        // Creates a database file (Jet file, or <SQL folder>/<name>.db) from the library's Schema.sql.
        public static string CreateDb(string file)
        {
            SqliteStandIn.CreateDatabase(file, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
            return file;
        }
    }
}
