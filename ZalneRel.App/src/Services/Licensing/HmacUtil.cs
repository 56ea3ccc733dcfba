using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalneRel.App.Services.Licensing;

/// <summary>
/// Chiave HMAC-SHA256 che firma le risposte delle license server.
/// Il segreto viene letto dalla env var GALMEVIK_HMAC_SECRET oppure da client.config;
/// in assenza di entrambe le sorgenti il caricamento fallisce con un errore esplicito.
/// </summary>
public static class HmacUtil
{
    /// <summary>
    /// Loaded once on first use; if loading throws, Lazy caches that exception and every later
    /// access throws it again, even after the file is fixed.
    /// </summary>
    private static readonly Lazy<string> _cached = new(LoadFromSources);

    public static string Secret => _cached.Value;

    /// <summary>
    /// Restituisce il segreto SOLO se è stato caricato e validato correttamente,
    /// altrimenti null senza lanciare. Da usare in UI/diagnostica per mostrare
    /// all'utente un messaggio user-friendly invece del LoadFromSources throw.
    /// </summary>
    public static string? TryGetSecret()
    {
        // Returns null instead of throwing, so the UI can test for a missing configuration.
        try { return _cached.Value; }
        catch { return null; }
    }

    public static string ComputeHmacHex(byte[] payload)
    {
        // The secret's UTF-8 bytes are the key, and the result is uppercase hex, e.g. 64
        // characters for the 32-byte SHA-256 tag.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
        return Convert.ToHexString(h.ComputeHash(payload));
    }

    public static string ComputeHmacHex(string payload) => ComputeHmacHex(Encoding.UTF8.GetBytes(payload));

    /// <summary>Sorgenti in ordine di priorità: env var (dev) → client.config → throw.</summary>
    private static string LoadFromSources()
    {
        // 1. Env var (sviluppo/CI).
        var env = Environment.GetEnvironmentVariable("GALMEVIK_HMAC_SECRET");
        // The environment variable wins over the file, even when a valid file exists.
        if (!string.IsNullOrWhiteSpace(env)) return env;

        // 2. client.config. Path: %AppData%\ZalneRel\client.config
        try
        {
            var cfgPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZalneRel", "client.config");
            if (File.Exists(cfgPath))
            {
                using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(cfgPath));
                if (json.RootElement.TryGetProperty("HmacSecret", out var sec))
                {
                    var v = sec.GetString();
                    // The placeholder value is treated as missing, so an unedited template file
                    // still ends in the error.
                    if (!string.IsNullOrWhiteSpace(v) && v != "CHANGE_ME_GENERATE_PRODUCTION_SECRET")
                        return v!;
                }
            }
        }
        catch (Exception ex)
        {
            // loggo l'errore invece di inghiottirlo in silenzio
            try { ClientLogService.Write("HmacUtil: failed to read client.config: " + ex.Message); }
            catch { /* il logger non deve mai far crashare il loader */ }
        }

        // 3. Nessuna sorgente è disponibile → errore esplicito.
        // Niente default hardcoded.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZalneRel", "client.config");
        throw new InvalidOperationException(
            "Configurazione licenza mancante (client.config).\n\n" +
            "File atteso: " + path + "\n\n" +
            "Reinstallare ZalneRel come Amministratore (click destro sull'installer → Esegui " +
            "come amministratore). L'installer crea automaticamente questo file; se manca significa " +
            "che l'installazione è fallita silenziosamente per mancanza di permessi.");
    }
}
