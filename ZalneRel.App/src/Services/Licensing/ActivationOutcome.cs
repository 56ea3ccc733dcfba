using System.Net.Http;
using System.Text.Json;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace ZalneRel.App.Services.Licensing;

/// <summary>
/// Output uniforme di una chiamata ad /api/activate.
/// - Success        = risposta 200 e status riconosciuto come valido (activated|existing)
/// - ServerConfirmed = la risposta è stata verificata OK via HMAC-SHA256 (firma server)
/// - Status         = valore normalizzato (activated|existing|expired|revoked|blocked|ip_mismatch|...)
/// - Message        = errore leggibile (vuoto se Success)
/// </summary>
public sealed class ActivationOutcome
{
    public bool Success { get; set; }
    /// <summary>
    /// Kept separate from Success so a valid status can be told apart from a response whose
    /// signature was also checked.
    /// </summary>
    public bool ServerConfirmed { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
