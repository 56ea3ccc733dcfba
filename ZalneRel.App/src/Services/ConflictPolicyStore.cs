/*
 * Keeps the conflict policy as indented JSON in a fixed folder under the user's local application
 * data. Load does not throw: a missing file, a read or parse error, or JSON that holds null all
 * yield the WarningOnly default. Save creates the folder, overwrites the file and lets I/O errors
 * reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace ZalneRel.App.Services;

/// <summary>Хранилище настроек политики конфликтов. Не имеет зависимостей от WPF.</summary>
public sealed class ConflictPolicyStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsDirectory;
    private readonly string _settingsFilePath;

    public ConflictPolicyStore()
    {
        _settingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalneRel");

        _settingsFilePath = Path.Combine(_settingsDirectory, "conflict-policy.json");
    }

    public ConflictPolicySettings Load()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
                return CreateDefault();

            var json = File.ReadAllText(_settingsFilePath);
            // A file holding the JSON literal null deserializes to null, which is why there is a
            // fallback here.
            return JsonSerializer.Deserialize<ConflictPolicySettings>(json, JsonOptions)
                   ?? CreateDefault();
        }
        catch
        {
            return CreateDefault();
        }
    }

    public void Save(ConflictPolicySettings settings)
    {
        // Has no effect when the folder already exists.
        Directory.CreateDirectory(_settingsDirectory);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsFilePath, json);
    }

    private static ConflictPolicySettings CreateDefault() =>
        new()
        {
            Mode = ConflictPolicyModes.WarningOnly
        };
}

/// <summary>Настройки политики конфликтов. Не имеет зависимостей от WPF или MainWindow.</summary>
public sealed class ConflictPolicySettings
{
    public string Mode { get; set; } = ConflictPolicyModes.WarningOnly;
}
