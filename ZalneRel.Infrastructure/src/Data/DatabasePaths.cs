/*
 * Works out where the SQLite database file lives, under the user's local application data folder,
 * and builds the connection string from that path.
 */
using System;
using System.IO;

namespace ZalneRel.Infrastructure.Data;

public static class DatabasePaths
{
    public static string DatabaseFileName => "zalnerel_legacy.db";

    public static string DatabaseDirectory
    {
        // Each read creates the folder if it is missing, so DatabaseFullPath and ConnectionString
        // always point into an existing directory.
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(appData, "ZalneRel");

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return folder;
        }
    }

    public static string DatabaseFullPath => Path.Combine(DatabaseDirectory, DatabaseFileName);

    public static string ConnectionString => $"Data Source={DatabaseFullPath}";
}
