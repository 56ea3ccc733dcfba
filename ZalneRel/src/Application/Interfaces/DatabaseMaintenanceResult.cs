namespace ZalneRel.Application.Interfaces;

/// <summary>
/// Same fields as OperationResultDto; this is the maintenance service's own result type.
/// </summary>
public sealed class DatabaseMaintenanceResult
{
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
