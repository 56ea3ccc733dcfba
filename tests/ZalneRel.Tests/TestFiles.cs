using UglyToad.PdfPig;

namespace ZalneRel.Tests;

/// <summary>
/// A temporary folder for a test's files; with isolateAppData the program's LocalApplicationData
/// and ApplicationData folders point into it too.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zalnerel-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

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
