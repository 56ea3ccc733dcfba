/*
 * Switches the WPF application between Italian and English string resources and remembers the
 * choice in a small JSON file in the roaming application-data folder. LoadSaved reads the stored
 * language. Apply swaps the merged resource dictionary, saves the choice and raises
 * LanguageChanged. Get and Format look strings up through the application's resources. Unknown or
 * unreadable values fall back to Italian, and missing keys fall back to the key itself.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace ZalneRel.App.Services;

public static class LocalizationService
{
    public const string LanguageIt = "it";
    public const string LanguageEn = "en";

    private static readonly Uri ItUri = new("pack://application:,,,/ZalneRel.App;component/Resources/Strings.it.xaml");
    private static readonly Uri EnUri = new("pack://application:,,,/ZalneRel.App;component/Resources/Strings.en.xaml");
    private static readonly string ConfigPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalneRel", "language.json");

    public static string Current { get; private set; } = LanguageIt;

    public static event EventHandler? LanguageChanged;

    public static string LoadSaved()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return LanguageIt;
            var json = File.ReadAllText(ConfigPath);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Language", out var lang))
            {
                var l = lang.GetString();
                // Any other stored value, including a different case such as "EN", is ignored and
                // Italian is used.
                if (l == LanguageEn || l == LanguageIt) return l;
            }
        }
        catch { }
        return LanguageIt;
    }

    public static void Apply(string language)
    {
        if (language != LanguageEn && language != LanguageIt) language = LanguageIt;
        // Current is set even when no Application is running; in that case nothing else happens,
        // not even saving.
        Current = language;

        var app = System.Windows.Application.Current;
        if (app is null) return;

        var newUri = language == LanguageEn ? EnUri : ItUri;
        var merged = app.Resources.MergedDictionaries;

        // Every dictionary whose source names either strings file is removed before the new one is
        // added, so exactly one such dictionary stays merged and repeated calls do not stack.
        var toRemove = merged
            .Where(d => d.Source is { } src &&
                (src.OriginalString.Contains("Strings.it.xaml") || src.OriginalString.Contains("Strings.en.xaml")))
            .ToList();
        foreach (var d in toRemove)
            merged.Remove(d);

        merged.Add(new ResourceDictionary { Source = newUri });

        // Saving is best-effort; a failed write is ignored and the language still applies for this
        // session.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new { Language = language }));
        }
        catch { }

        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string Get(string key)
    {
        try
        {
            if (System.Windows.Application.Current?.TryFindResource(key) is string s)
                return s;
        }
        catch { }
        // A missing key, or a resource that is not a string, returns the key itself.
        return key;
    }

    public static string Format(string key, params object[] args)
    {
        var fmt = Get(key);
        // A malformed format string, or too few arguments, returns the unformatted text instead of
        // throwing.
        try { return string.Format(fmt, args); }
        catch { return fmt; }
    }
}
