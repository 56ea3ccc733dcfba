using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using ZalneRel.Infrastructure.Data;

namespace ZalneRel.Tests;

/// <summary>
/// Points the program's LocalApplicationData and ApplicationData folders into a temporary folder
/// before any test touches them. Tests that use those folders share the "AppData" collection, so
/// they run one at a time.
/// </summary>
internal static class AppDataFolders
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("zalnerel-appdata-").FullName;

    [ModuleInitializer]
    internal static void Isolate()
    {
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "roaming")).FullName);
        // The secret that the licence server's replies would be signed with; no reply of the
        // licence stand-in is signed.
        Environment.SetEnvironmentVariable("GALMEVIK_HMAC_SECRET", "test-only-secret");
    }

    public static string RepositoryFile(string relativePath)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "ZalneRel.sln"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, relativePath);
    }
}

[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection;

/// <summary>
/// A temporary folder for a test's files; with isolateAppData the program's LocalApplicationData
/// and ApplicationData folders point into it too.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zalnerel-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// A legacy context on a new SQLite file in this folder, created as the program creates it.
    /// </summary>
    public ZalneRelDbContext LegacyContext(string name = "legacy.db")
    {
        var db = new ZalneRelDbContext(new DbContextOptionsBuilder<ZalneRelDbContext>().UseSqlite($"Data Source={File(name)}").Options);
        db.Database.EnsureCreated();
        return db;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// The text of each page of a PDF file.
    /// </summary>
    public static List<string> PdfPages(string path)
    {
        using var document = PdfDocument.Open(path);
        return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
    }
}
