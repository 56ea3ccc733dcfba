using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalneRel.App.Services.Licensing;

/// <summary>
/// Reads the offline licence file, license.dat: "&lt;payload&gt;.&lt;signature&gt;", both base64url, where the
/// payload is JSON and the signature is RSA-SHA256 over the payload text, checked with the same
/// public key as LicenseKeyService.
/// </summary>
public sealed class OfflineLicenseVerifier
{
    public string LicenseDatPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalneRel", "license.dat");

    public bool TryVerifyFile(string path, out OfflineLicensePayload? payload, out string error)
    {
        payload = null;
        if (!File.Exists(path))
        {
            error = "License file not found.";
            return false;
        }

        var publicKeyPath = LicenseKeyService.ResolvePublicKeyPath();
        if (publicKeyPath is null)
        {
            error = "Public key file not found.";
            return false;
        }

        try
        {
            var segments = File.ReadAllText(path).Trim().Split('.');
            if (segments.Length != 2)
            {
                error = "Invalid license file structure.";
                return false;
            }

            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(publicKeyPath));
            var signature = LicenseKeyService.Base64UrlDecode(segments[1]);
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(segments[0]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                error = "Invalid license file signature.";
                return false;
            }

            payload = JsonSerializer.Deserialize<OfflineLicensePayload>(
                LicenseKeyService.Base64UrlDecode(segments[0]),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            error = payload is null ? "License file payload is empty." : string.Empty;
            return payload is not null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException or IOException)
        {
            error = $"License file could not be read: {ex.Message}";
            return false;
        }
    }
}

public sealed class OfflineLicensePayload
{
    /// <summary>
    /// ISO-8601 UTC time, or null for a licence that does not expire.
    /// </summary>
    public string? ExpiresAt { get; set; }
}
