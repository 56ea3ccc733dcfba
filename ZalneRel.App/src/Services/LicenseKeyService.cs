/*
 * Validates signed licence codes offline and binds them to this machine through the licence
 * server. A code has three dot-separated parts: a fixed prefix, a Base64Url JSON payload, and a
 * Base64Url RSA signature over the payload text, checked against a PEM public key found on disk.
 * ActivateAsync and ValidateAsync both run the local IsValid check first. They then call
 * LicenseServerClient with the id from MachineFingerprintService. Only on a confirmed reply do
 * they write timestamps to the profile kept by LicenseProfileStore. Normalize trims input, so the
 * same text is checked, sent and stored.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalneRel.App.Services.Licensing;

namespace ZalneRel.App.Services;

public sealed class LicenseKeyService
{
    /// <summary>
    /// Must equal the first segment exactly, using an ordinal and case-sensitive comparison;
    /// anything else fails as an invalid structure.
    /// </summary>
    private const string LicensePrefix = "GALMEVIK1";

    private readonly LicenseServerClient _licenseServerClient;
    private readonly LicenseProfileStore _licenseProfileStore;
    private readonly MachineFingerprintService _machineFingerprintService;

    public LicenseKeyService(
        LicenseServerClient licenseServerClient,
        LicenseProfileStore licenseProfileStore,
        MachineFingerprintService machineFingerprintService)
    {
        _licenseServerClient = licenseServerClient;
        _licenseProfileStore = licenseProfileStore;
        _machineFingerprintService = machineFingerprintService;
    }

    /// <summary>
    /// Checks the code locally, then sends only the code and this machine's id to the licence
    /// server. The licence profile is saved only when the server both accepts the code and its
    /// signed reply is confirmed.
    /// </summary>
    public async Task<ActivationOutcome> ActivateAsync(string licenseCode)
    {
        var code = Normalize(licenseCode);
        // The local check runs before any network call, so a malformed, expired or badly signed
        // code never reaches the server.
        if (!IsValid(code, string.Empty, out var validationMessage))
        {
            return new ActivationOutcome { Success = false, Status = "invalid", Message = validationMessage };
        }

        var machineId = _machineFingerprintService.GetMachineId();
        var outcome = await _licenseServerClient.ActivateAsync(code, machineId);
        // Both flags are required; a Success reply without ServerConfirmed is passed back to the
        // caller unchanged and nothing is saved.
        if (!outcome.Success || !outcome.ServerConfirmed)
        {
            ClientLogService.Write($"[WARN] Activation refused: [{outcome.Status}] {outcome.Message}");
            return outcome;
        }

        var now = DateTime.UtcNow;
        // The stored profile is loaded and updated rather than replaced, so fields such as
        // OperatorName and Organization keep their existing values.
        var profile = _licenseProfileStore.Load();
        profile.IsActivated = true;
        profile.LicenseCode = code;
        profile.ActivatedAtUtc = now;
        // ActivatedAtUtc and the last online check share one timestamp, so a fresh activation also
        // counts as a successful check.
        profile.LastSuccessfulOnlineCheckUtc = now;
        profile.LastKnownMachineFingerprint = machineId;
        _licenseProfileStore.Save(profile);
        return outcome;
    }

    /// <summary>
    /// True only when the stored profile is activated, its code is valid here and the licence
    /// server confirms it for this machine.
    /// </summary>
    public async Task<bool> ValidateAsync()
    {
        var profile = _licenseProfileStore.Load();
        if (!profile.IsActivated || !IsValid(profile.LicenseCode, profile.Organization, out _))
        {
            return false;
        }

        // Re-validation reuses the server's activate call with the stored code and the current
        // machine id, so a changed hardware-derived id is judged by the server's reply.
        var outcome = await _licenseServerClient.ActivateAsync(profile.LicenseCode, _machineFingerprintService.GetMachineId());
        if (!outcome.Success || !outcome.ServerConfirmed)
        {
            return false;
        }

        // Only a confirmed check moves the timestamps; on any failure the stored profile is left
        // untouched.
        profile.LastSuccessfulOnlineCheckUtc = DateTime.UtcNow;
        profile.LastHeartbeatUtc = profile.LastSuccessfulOnlineCheckUtc;
        _licenseProfileStore.Save(profile);
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, whose text goes to
    /// validationMessage: empty code, structure, decoding, null payload, expiry, key file, then
    /// signature. For example, a code with only two dot-separated parts fails as an invalid
    /// structure before anything is decoded.
    /// </summary>
    public bool IsValid(string licenseCode, string organization, out string validationMessage)
    {
        validationMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(licenseCode))
        {
            validationMessage = "License Code is required.";
            return false;
        }

        var normalized = Normalize(licenseCode);
        // RemoveEmptyEntries drops empty parts, so "GALMEVIK1..x.y" with a doubled dot still
        // yields three segments.
        var segments = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length != 3 || !string.Equals(segments[0], LicensePrefix, StringComparison.Ordinal))
        {
            validationMessage = "Invalid license structure.";
            return false;
        }

        LicensePayload? payload;
        byte[] signature;

        try
        {
            var payloadBytes = Base64UrlDecode(segments[1]);
            signature = Base64UrlDecode(segments[2]);
            // Bad Base64 in either segment, or JSON that does not fit LicensePayload, is caught
            // below as one decode failure.
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch
        {
            validationMessage = "License payload could not be decoded.";
            return false;
        }

        if (payload is null)
        {
            validationMessage = "License payload is empty.";
            return false;
        }

        // A payload without ExpiresAtUtc never expires; a present value is compared against
        // DateTime.UtcNow.
        if (payload.ExpiresAtUtc.HasValue && payload.ExpiresAtUtc.Value < DateTime.UtcNow)
        {
            validationMessage = "License expired.";
            return false;
        }

        var publicKeyPath = ResolvePublicKeyPath();
        if (string.IsNullOrWhiteSpace(publicKeyPath))
        {
            validationMessage = "Public key file not found. Place license-public-key.pem in ZalneRel.App\\Security or in the published Security folder.";
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            var publicKeyPem = File.ReadAllText(publicKeyPath);
            rsa.ImportFromPem(publicKeyPem);

            // The signature covers the Base64Url text of the payload segment exactly as it appears
            // in the code, not the decoded JSON, so re-encoding the payload changes what is
            // verified.
            var signedData = Encoding.UTF8.GetBytes(segments[1]);
            var isValid = rsa.VerifyData(
                signedData,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            if (!isValid)
            {
                validationMessage = "Invalid license signature.";
                return false;
            }
        }
        catch (Exception ex)
        {
            // A malformed PEM file or a key import error is reported here with the exception
            // message instead of being thrown.
            validationMessage = $"Public key validation error: {ex.Message}";
            return false;
        }

        validationMessage = "License valid.";
        return true;
    }

    /// <summary>
    /// Null or whitespace becomes an empty string, so callers see "" rather than null.
    /// </summary>
    public string Normalize(string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    public string NormalizeOrganizationBlock(string organization)
    {
        // Example: " acme s.r.l. " is trimmed, upper-cased and stripped to letters and digits,
        // giving "ACMESRL".
        var normalized = new string(
            Normalize(organization)
                .ToUpperInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());

        // Null input, or input with no letters or digits, falls back to "ORG".
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "ORG";
        }

        if (normalized.Length > 50)
        {
            normalized = normalized.Substring(0, 50);
        }

        return normalized;
    }

    /// <summary>
    /// Returns the same fixed pattern whatever organization is passed.
    /// </summary>
    public string BuildVisualFormatHint(string organization)
        => "GALMEVIK1.<signed-payload>.<signature>";

    /// <summary>
    /// Returns the first candidate that exists, searched in this order, or null when none does; the
    /// last candidate resolves three directories above the base directory.
    /// </summary>
    internal static string? ResolvePublicKeyPath()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Security", "license-public-key.pem"),
            Path.Combine(AppContext.BaseDirectory, "license-public-key.pem"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRel", "Security", "license-public-key.pem"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..\\..\\..\\Security\\license-public-key.pem"))
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    internal static byte[] Base64UrlDecode(string input)
    {
        // Maps the URL-safe alphabet back to standard Base64 and restores padding: a length of 6
        // leaves remainder 2, so "==" is added, and a length of 7 leaves remainder 3, so "=" is
        // added. A remainder of 1 is left as is, and Convert.FromBase64String then throws.
        var padded = input.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }

        return Convert.FromBase64String(padded);
    }
}

/// <summary>
/// Payload JSON read from the middle segment of a licence code; of its fields, IsValid reads only
/// ExpiresAtUtc.
/// </summary>
public sealed class LicensePayload
{
    public string ProductCode { get; set; } = "ZALNEREL";
    public string Edition { get; set; } = "ENTERPRISE";
    public DateTime IssuedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string Nonce { get; set; } = string.Empty;
}
