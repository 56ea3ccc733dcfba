/*
 * A modal dialog that lists a set of sync change records in a grid and closes with DialogResult
 * true when OK is clicked.
 */
using System.Collections.Generic;
using System.Windows;
using ZalneRel.App.Services;

namespace ZalneRel.App.Views.Windows;

public partial class SyncChangesWindow : Window
{
    public SyncChangesWindow(IReadOnlyList<SyncChangeRecord> changes)
    {
        InitializeComponent();
        // The list is bound as given.
        ChangesGrid.ItemsSource = changes;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
