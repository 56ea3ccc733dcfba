using System.IO;
using System.Text.Json;

namespace ZalneRel.App.Services;

/// <summary>
/// Stores and manages the 14-day trial profile.
/// Not cryptographically sealed - this is an honour system trial.
/// </summary>
public sealed class TrialProfileStore
{
    private const int TrialDays = 14;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _settingsDirectory;
    private readonly string _settingsFilePath;

    public TrialProfileStore()
    {
        _settingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalneRel");

        _settingsFilePath = Path.Combine(_settingsDirectory, "trial-profile.json");
    }

    /// <summary>
    /// The first call creates and saves the file, which starts the trial clock. A read or parse
    /// failure returns a profile dated now without saving it.
    /// </summary>
    public TrialProfile Load()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                // First run: create trial profile with current date
                var initial = new TrialProfile
                {
                    FirstRunUtc = DateTime.UtcNow
                };
                // If this save throws, the catch returns an unsaved default, so the next call
                // tries to create the file again.
                Save(initial);
                return initial;
            }

            var json = File.ReadAllText(_settingsFilePath);
            // A file containing the JSON literal null also yields the unsaved default.
            return JsonSerializer.Deserialize<TrialProfile>(json, JsonOptions) ?? CreateDefault();
        }
        catch
        {
            return CreateDefault();
        }
    }

    public void Save(TrialProfile profile)
    {
        Directory.CreateDirectory(_settingsDirectory);
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        File.WriteAllText(_settingsFilePath, json);
    }

    /// <summary>
    /// Get current trial status and remaining days
    /// </summary>
    public TrialStatus GetStatus()
    {
        var profile = Load();

        // Ensure FirstRunUtc is set
        if (profile.FirstRunUtc == default)
        {
            profile.FirstRunUtc = DateTime.UtcNow;
            Save(profile);
        }

        var elapsed = DateTime.UtcNow - profile.FirstRunUtc;
        // Floor counts whole days. At 13.9 days elapsed, 13 are used and 1 remains. At 14.0, 0
        // remain and the trial is inactive. A future FirstRunUtc gives e.g. -0.5 days, then -1
        // used and 15 remaining.
        var daysUsed = (int)Math.Floor(elapsed.TotalDays);
        var daysRemaining = TrialDays - daysUsed;

        return new TrialStatus
        {
            IsActive = daysRemaining > 0,
            DaysRemaining = Math.Max(0, daysRemaining),
            FirstRunUtc = profile.FirstRunUtc
        };
    }

    private static TrialProfile CreateDefault()
    {
        return new TrialProfile
        {
            FirstRunUtc = DateTime.UtcNow
        };
    }
}

public sealed class TrialProfile
{
    /// <summary>
    /// UTC timestamp of first application run - immutable anchor
    /// </summary>
    public DateTime FirstRunUtc { get; set; }
}

public sealed class TrialStatus
{
    /// <summary>
    /// True if trial period is still active (14 days from first run)
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Days remaining in trial (0-14)
    /// </summary>
    public int DaysRemaining { get; set; }

    /// <summary>
    /// When the trial was first started
    /// </summary>
    public DateTime FirstRunUtc { get; set; }
}
