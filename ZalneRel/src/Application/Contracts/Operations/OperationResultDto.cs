namespace ZalneRel.Application.Contracts.Operations;

/// <summary>
/// Outcome of an Operations page action; FilePath keeps its empty default unless a file is named.
/// </summary>
public sealed class OperationResultDto
{
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
