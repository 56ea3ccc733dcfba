/*
 * Persists the licence profile in the local application-data folder as Base64 text of
 * DPAPI-protected JSON, scoped to the local machine. Load never throws. It migrates an older plain
 * JSON file name, and reads the file as plain JSON when it is not Base64 or cannot be unprotected,
 * then re-saves such plaintext in protected form. A missing, empty or unreadable file gives a
 * default inactive profile. Save always writes the protected form, and IsActivated reads through
 * Load.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

using System.Text.Json;



namespace ZalneRel.App.Services;



public sealed class LicenseProfileStore

{

    private static readonly JsonSerializerOptions JsonOptions = new()

    {

        WriteIndented = true

    };



    private readonly string _settingsDirectory;

    private readonly string _settingsFilePath;



    public LicenseProfileStore()

    {

        _settingsDirectory = Path.Combine(

            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),

            "ZalneRel");

        // The older license-profile.json in the same folder is consulted only while this file does
        // not exist.
        _settingsFilePath = Path.Combine(_settingsDirectory, "license.profile");

    }



    public LicenseProfile Load()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                // Migrazione dal vecchio nome "license-profile.json"
                var legacyPath = Path.Combine(_settingsDirectory, "license-profile.json");
                if (File.Exists(legacyPath))
                {
                    try
                    {
                        var legacyJson = File.ReadAllText(legacyPath);
                        var legacyProfile = JsonSerializer.Deserialize<LicenseProfile>(legacyJson, JsonOptions) ?? CreateDefault();
                        // Save writes the protected file first, so the older file is deleted only
                        // after the new one exists; a failed delete is logged and the migrated
                        // profile is still returned.
                        Save(legacyProfile);
                        try { File.Delete(legacyPath); }
                        catch (Exception ex)
                        { LogWarn($"delete legacy profile failed path={legacyPath} type={ex.GetType().Name} msg={ex.Message}"); }
                        return legacyProfile;
                    }
                    catch (JsonException jsonEx)
                    { LogWarn($"legacy profile JSON parse failed path={legacyPath} msg={jsonEx.Message}"); }
                    catch (IOException ioEx)
                    { LogWarn($"legacy profile read failed path={legacyPath} msg={ioEx.Message}"); }
                    catch (UnauthorizedAccessException accessEx)
                    { LogWarn($"legacy profile access denied path={legacyPath} msg={accessEx.Message}"); }
                }
                // Reached when there is no older file or its migration failed; in that case the
                // older file is left in place.
                return CreateDefault();
            }

            var protectedBase64 = File.ReadAllText(_settingsFilePath);
            // An empty or whitespace-only file is treated as having no profile.
            if (string.IsNullOrWhiteSpace(protectedBase64))
            {
                return CreateDefault();
            }

            // Pattern: tenta DPAPI decrypt. Se il contenuto non e' base64 valido
            // (es. plaintext JSON lasciato da versioni precedenti o da restore manuale),
            // FormatException -> fallback plaintext per backward compat.
            LicenseProfile? profile = null;
            bool wasPlaintextLegacy = false;
            try
            {
                var encryptedBytes = Convert.FromBase64String(protectedBase64.Trim());
                // LocalMachine scope ties the protected data to this machine; data protected
                // elsewhere fails here with CryptographicException and goes to the plaintext
                // fallback below.
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
                var json = Encoding.UTF8.GetString(decryptedBytes);
                profile = JsonSerializer.Deserialize<LicenseProfile>(json, JsonOptions);
            }
            catch (FormatException formatEx)
            {
                LogWarn($"profile not base64 (assuming plaintext legacy) path={_settingsFilePath} msg={formatEx.Message}");
                // Plaintext fallback (file legacy o backup manuale senza DPAPI)
                try
                {
                    // The whole untrimmed file text is parsed as JSON.
                    profile = JsonSerializer.Deserialize<LicenseProfile>(protectedBase64, JsonOptions);
                    wasPlaintextLegacy = true;
                }
                catch (JsonException jsonEx)
                {
                    LogWarn($"plaintext legacy profile JSON parse failed path={_settingsFilePath} msg={jsonEx.Message}");
                    profile = null;
                }
            }
            catch (CryptographicException cryptoEx)
            {
                // Profilo cifrato in DPAPI di un altro user/machine -> riprovo plaintext
                LogWarn($"DPAPI unprotect failed (trying plaintext legacy) path={_settingsFilePath} msg={cryptoEx.Message}");
                try
                {
                    profile = JsonSerializer.Deserialize<LicenseProfile>(protectedBase64, JsonOptions);
                    wasPlaintextLegacy = true;
                }
                catch (JsonException jsonEx)
                {
                    LogWarn($"plaintext fallback JSON parse failed path={_settingsFilePath} msg={jsonEx.Message}");
                    profile = null;
                }
            }
            catch (JsonException jsonEx)
            {
                // Content that decrypts but is not valid LicenseProfile JSON is not retried as
                // plaintext.
                LogWarn($"decrypted profile JSON parse failed path={_settingsFilePath} msg={jsonEx.Message}");
                profile = null;
            }

            // A JSON literal null, or any failed parse above, ends as the default profile.
            profile ??= CreateDefault();

            // Migration trasparente: se id plaintext legacy, ri-salva cifrato
            if (wasPlaintextLegacy)
            {
                // A failed re-save is only logged, so the plaintext file stays and the same
                // migration is tried again on the next Load.
                try { Save(profile); }
                catch (Exception reEnc)
                { LogWarn($"profile re-encrypt save failed path={_settingsFilePath} type={reEnc.GetType().Name} msg={reEnc.Message}"); }
            }

            return profile;
        }
        catch (Exception ex)
        {
            // Catches anything not handled above, such as a read error on the main file, so
            // callers always get a profile.
            LogWarn($"profile load unexpected failure path={_settingsFilePath} type={ex.GetType().Name} msg={ex.Message}");
            return CreateDefault();
        }
    }

    private static void LogWarn(string message)
    {
        // Logging errors are swallowed so they cannot turn a fallback path into an exception.
        try { ClientLogService.Write("[WARN] LicenseProfileStore: " + message); }
        catch { /* swallow inside fallback path */ }
    }



    /// <summary>
    /// Unlike Load, Save lets directory, encryption and write errors reach the caller;
    /// LicenseKeyService calls it without a catch.
    /// </summary>
    public void Save(LicenseProfile profile)

    {

        Directory.CreateDirectory(_settingsDirectory);

        var json = JsonSerializer.Serialize(profile, JsonOptions);

        var bytes = Encoding.UTF8.GetBytes(json);

        // No extra entropy is used; Load unprotects with the same null entropy and scope, and the
        // two must match.
        var encryptedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);

        File.WriteAllText(_settingsFilePath, Convert.ToBase64String(encryptedBytes));

    }



    public bool IsActivated()

    {

        var profile = Load();

        // Stricter than the IsActivated flag alone, because OperatorName, Organization and
        // LicenseCode must also be non-blank. LicenseKeyService.ActivateAsync sets neither of the
        // first two, so this is true only if they were already in the loaded profile.
        return profile.IsActivated

               && !string.IsNullOrWhiteSpace(profile.OperatorName)

               && !string.IsNullOrWhiteSpace(profile.Organization)

               && !string.IsNullOrWhiteSpace(profile.LicenseCode);

    }



    /// <summary>
    /// An inactive profile with empty strings and null timestamps; LastSyncCheckAtUtc keeps its
    /// default null.
    /// </summary>
    private static LicenseProfile CreateDefault()

    {

        return new LicenseProfile

        {

            OperatorName = string.Empty,

            Organization = string.Empty,

            LicenseCode = string.Empty,

            IsActivated = false,

            ActivatedAtUtc = null,

            LastSuccessfulOnlineCheckUtc = null,

            LastHeartbeatUtc = null,

            LastKnownMachineFingerprint = string.Empty

        };

    }

}



/// <summary>
/// Serialized as a whole into the protected file; LicenseKeyService sets ActivatedAtUtc,
/// LastSuccessfulOnlineCheckUtc and LastHeartbeatUtc from DateTime.UtcNow.
/// </summary>
public sealed class LicenseProfile

{

    public string OperatorName { get; set; } = string.Empty;

    public string Organization { get; set; } = string.Empty;

    public string LicenseCode { get; set; } = string.Empty;

    public bool IsActivated { get; set; }

    public DateTime? ActivatedAtUtc { get; set; }

    public DateTime? LastSuccessfulOnlineCheckUtc { get; set; }

    public DateTime? LastHeartbeatUtc { get; set; }

    public DateTime? LastSyncCheckAtUtc { get; set; }

    public string LastKnownMachineFingerprint { get; set; } = string.Empty;

}
