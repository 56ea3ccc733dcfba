/*
 * Dialog that collects a reason, notes and a recovery mode for marking lost time; the caller reads
 * the trimmed properties after the Apply button sets a true dialog result.
 */
using System.Windows;
using ZalneRel.Application.Contracts.Timetables;

namespace ZalneRel.App.Views.Dialogs;

public partial class MarkLostTimeDialog : Window
{
    public MarkLostTimeDialog()
    {
        InitializeComponent();
    }

    public string Reason => ReasonTextBox.Text?.Trim() ?? string.Empty;
    public string Notes => NotesTextBox.Text?.Trim() ?? string.Empty;

    /// <summary>
    /// Combo index 1 means flagged for recovery; any other index, including -1 when nothing is
    /// selected, gives NoAutoRecovery.
    /// </summary>
    public LostTimeRecoveryMode RecoveryMode =>
        RecoveryModeComboBox.SelectedIndex == 1
            ? LostTimeRecoveryMode.FlaggedForRecovery
            : LostTimeRecoveryMode.NoAutoRecovery;

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
