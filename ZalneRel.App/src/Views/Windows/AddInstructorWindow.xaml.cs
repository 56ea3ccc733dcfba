/*
 * A modal dialog that builds an Instructor from its text boxes when Save is clicked. It then
 * closes with DialogResult true. Cancel closes with false and leaves CreatedInstructor unset.
 */
using System.Windows;
using ZalneRel.Domain.Entities;

namespace ZalneRel.App.Views.Windows;

public partial class AddInstructorWindow : Window
{
    /// <summary>
    /// This stays null until Save runs, so read it only after ShowDialog returns true.
    /// </summary>
    public Instructor CreatedInstructor { get; private set; } = null!;

    public AddInstructorWindow()
    {
        InitializeComponent();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Name and initials are trimmed but not checked, so blank input gives empty strings. A
        // blank colour falls back to #FFD54F.
        CreatedInstructor = new Instructor
        {
            Name = NameTextBox.Text.Trim(),
            Initials = InitialsTextBox.Text.Trim(),
            ColorHex = string.IsNullOrWhiteSpace(ColorHexTextBox.Text) ? "#FFD54F" : ColorHexTextBox.Text.Trim(),
            Role = "Instructor"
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
