/*
 * Builds the location of the SQLite database: a ZalneRel folder under the user's local application
 * data, holding zalnerel_v2.db, returned either as a path or as a Data Source connection string.
 */
using System;
using System.IO;

namespace ZalneRel.Infrastructure
{
    public static class DatabasePathProvider
    {
        public static string GetDatabaseDirectory()
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalneRel");

            // Creating the folder on every call means callers never need to check for it first,
            // and an existing folder is left as it is.
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetDatabasePath()
        {
            return System.IO.Path.Combine(GetDatabaseDirectory(), "zalnerel_v2.db");
        }

        public static string GetConnectionString()
        {
            return $"Data Source={GetDatabasePath()}";
        }
    }
}
