/*
 * A modal dialog that shows an available update's version, download URL and notes, and closes with
 * DialogResult true when OK is clicked.
 */
using System.Windows;
using ZalneRel.App.Services;

namespace ZalneRel.App.Views.Windows;

public partial class UpdateAvailableWindow : Window
{
    public UpdateAvailableWindow(UpdateInfo update)
    {
        InitializeComponent();
        VersionTextBlock.Text = update.version;
        DownloadUrlTextBlock.Text = update.downloadUrl;
        // Null, empty or whitespace notes show a fixed placeholder instead of a blank area.
        NotesTextBlock.Text = string.IsNullOrWhiteSpace(update.notes) ? "No release notes provided." : update.notes;
        SubtitleTextBlock.Text = $"A newer version ({update.version}) of ZalneRel is available.";
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
