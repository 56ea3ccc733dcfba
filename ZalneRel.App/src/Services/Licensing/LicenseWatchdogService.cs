namespace ZalneRel.App.Services.Licensing;

/// <summary>
/// Checks the stored licence with the licence server at start and then on a timer. When a check
/// fails it raises LicenseInvalidated once and checks no more until Reset.
/// </summary>
public sealed class LicenseWatchdogService
{
    private readonly LicenseKeyService _licenseKeyService;
    private readonly object _gate = new();
    private Timer? _timer;
    private bool _invalidated;

    public LicenseWatchdogService(LicenseKeyService licenseKeyService)
    {
        _licenseKeyService = licenseKeyService;
    }

    /// <summary>
    /// Raised off the UI thread.
    /// </summary>
    public event EventHandler<LicenseInvalidatedEventArgs>? LicenseInvalidated;

    internal TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Returns at once; the first check runs on the thread pool.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            _timer ??= new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, Interval);
        }
    }

    /// <summary>
    /// Called after the licence was activated again: monitoring resumes with a check at once.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _invalidated = false;
        }

        _ = Task.Run(CheckAsync);
    }

    private async Task CheckAsync()
    {
        if (_invalidated) return;

        string reason;
        try
        {
            if (await _licenseKeyService.ValidateAsync().ConfigureAwait(false)) return;
            reason = "The license could not be confirmed by the license server.";
        }
        catch (Exception ex)
        {
            reason = $"The license check failed: {ex.Message}";
        }

        lock (_gate)
        {
            if (_invalidated) return;
            _invalidated = true;
        }

        ClientLogService.Write($"[WARN] License invalidated: {reason}");
        LicenseInvalidated?.Invoke(this, new LicenseInvalidatedEventArgs(reason));
    }
}

public sealed class LicenseInvalidatedEventArgs(string reason) : EventArgs
{
    public string Reason { get; } = reason;
}
