namespace ZalneRel.App.ViewModels;

/// <summary>
/// A slot offered in the lost-time page's slot list.
/// </summary>
public sealed class SlotOptionViewModel
{
    public int SlotNumber { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public string DisplayText { get; set; } = string.Empty;
}
