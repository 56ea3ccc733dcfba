/*
 * A modal dialog that turns its text boxes into an active LessonDefinition when Save is clicked.
 * Category is fixed to General and Notes to empty. The dialog closes with DialogResult true on
 * Save and false on Cancel.
 */
using System.Windows;
using ZalneRel.Domain.Entities;

namespace ZalneRel.App.Views.Windows;

public partial class AddLessonWindow : Window
{
    public LessonDefinition CreatedLesson { get; private set; } = null!;

    public AddLessonWindow()
    {
        InitializeComponent();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A failed parse leaves the value at 0, so bad numbers fall through to the defaults below.
        // For example, "abc" or "-5" for duration gives 35, and "abc" or "-3" for sequence gives
        // 0.
        int.TryParse(DurationTextBox.Text.Trim(), out var duration);
        int.TryParse(SequenceTextBox.Text.Trim(), out var sequence);

        CreatedLesson = new LessonDefinition
        {
            LessonCode = LessonCodeTextBox.Text.Trim(),
            Title = TitleTextBox.Text.Trim(),
            ShortCode = ShortCodeTextBox.Text.Trim(),
            DefaultDurationMinutes = duration <= 0 ? 35 : duration,
            SequenceOrder = sequence < 0 ? 0 : sequence,
            Category = "General",
            Notes = string.Empty,
            IsActive = true
        };

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
