/*
 * Lists the courses returned by the course setup service in a grid and lets the user lock, archive
 * or delete the selected one. Each action reads the grid's selected row and calls the service with
 * its course code. It then shows the returned message and a status, and reloads through
 * ReloadAndRestoreSelection, which keeps those two texts and selects the row again by code.
 * LoadCourses fills the same shared _courseItems collection but resets all three texts, so it
 * serves the first load and the refresh button. The selection handler rewrites the details text
 * whenever the grid's selection changes.
 */
using System;
using System.Linq;
using ZalneRel.Application.Contracts.Courses;
using ZalneRel.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace ZalneRel.App.Views.Pages;

public partial class CourseSetupPage : Page
{
    /// <summary>
    /// Resolved from App.Services in the constructor, so App.Services must be built before the page
    /// is created.
    /// </summary>
    private readonly ICourseSetupService _courseSetupService;
    /// <summary>
    /// The single collection the grid shows; both reload paths clear and refill this instance in
    /// place.
    /// </summary>
    private readonly ObservableCollection<CourseSetupItemDto> _courseItems = new();

    public CourseSetupPage()
    {
        InitializeComponent();
        // GetRequiredService throws when the service is not registered, so construction fails
        // instead of leaving a null service.
        _courseSetupService = App.Services.GetRequiredService<ICourseSetupService>();
        LoadCourses();
    }

    private void LoadCourses()
    {
        // Clearing first keeps rows from doubling on every reload.
        _courseItems.Clear();

        foreach (var item in _courseSetupService.GetCourses())
        {
            _courseItems.Add(item);
        }

        CoursesDataGrid.ItemsSource = _courseItems;
        // All three texts are reset here, so any earlier action message is lost on a full load.
        CourseSetupStatusTextBlock.Text = "Course setup ready";
        CourseOperationResultTextBlock.Text = "No course action executed yet.";
        CourseSelectionDetailsTextBlock.Text = "No course selected.";
    }

    private void RefreshCoursesButton_OnClick(object sender, RoutedEventArgs e)
    {
        LoadCourses();
        // Set after LoadCourses so these replace the texts it just reset.
        CourseOperationResultTextBlock.Text = "Course list refreshed.";
        CourseSetupStatusTextBlock.Text = "Course list refreshed";
    }

    private void LockSelectedCourseButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The pattern fails both for no selection and for any item that is not a course DTO.
        if (CoursesDataGrid.SelectedItem is not CourseSetupItemDto selected)
        {
            CourseOperationResultTextBlock.Text = "Select a course first.";
            return;
        }

        var confirm = MessageBox.Show(
            $"Lock selected course?\n\n{selected.CourseCode} - {selected.CourseName}",
            "Lock Course",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Choosing No or closing the box leaves the course untouched, with no service call.
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var result = _courseSetupService.LockCourse(selected.CourseCode);

        CourseOperationResultTextBlock.Text = result.Message;
        CourseSetupStatusTextBlock.Text = result.IsSuccess ? "Course locked" : "Lock failed";

        // Reloads whether the lock succeeded or failed, so the row shows the service's current
        // state.
        ReloadAndRestoreSelection(selected.CourseCode);
    }

    private void ArchiveSelectedCourseButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (CoursesDataGrid.SelectedItem is not CourseSetupItemDto selected)
        {
            CourseOperationResultTextBlock.Text = "Select a course first.";
            return;
        }

        // Unlike lock and delete, archiving asks for no confirmation.
        var result = ArchiveCourse(selected.CourseCode);

        CourseOperationResultTextBlock.Text = result.Message;
        CourseSetupStatusTextBlock.Text = result.IsSuccess ? "Course archived" : "Archive failed";

        ReloadAndRestoreSelection(selected.CourseCode);
    }

    private void DeleteSelectedCourseButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (CoursesDataGrid.SelectedItem is not CourseSetupItemDto selected)
        {
            CourseOperationResultTextBlock.Text = "Select a course first.";
            return;
        }

        var confirm = MessageBox.Show(
            $"Delete selected course?\n\n{selected.CourseCode} - {selected.CourseName}",
            "Delete Course",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var result = _courseSetupService.DeleteCourse(selected.CourseCode);

        CourseOperationResultTextBlock.Text = result.Message;
        CourseSetupStatusTextBlock.Text = result.IsSuccess ? "Course deleted" : "Delete failed";

        // The reload keeps the result and status texts; a deleted code has no row left to select,
        // while a course whose delete failed is selected again.
        ReloadAndRestoreSelection(selected.CourseCode);
    }

    private void CoursesDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also reached when a reload refills the grid or selects the restored row, which keeps the
        // details in step with the current item.
        if (CoursesDataGrid.SelectedItem is not CourseSetupItemDto selected)
        {
            CourseSelectionDetailsTextBlock.Text = "No course selected.";
            return;
        }

        // Builds seven lines; flags print as Yes or No, e.g. "Editable: No" for a course that is
        // not editable.
        CourseSelectionDetailsTextBlock.Text =
            $"Course Code: {selected.CourseCode}{Environment.NewLine}" +
            $"Course Name: {selected.CourseName}{Environment.NewLine}" +
            $"Start Date: {selected.StartDateDisplay}{Environment.NewLine}" +
            $"End Date: {selected.EndDateDisplay}{Environment.NewLine}" +
            $"Status: {selected.Status}{Environment.NewLine}" +
            $"Editable: {(selected.IsEditable ? "Yes" : "No")}{Environment.NewLine}" +
            $"Deletable: {(selected.IsDeletable ? "Yes" : "No")}";
    }

    private void ReloadAndRestoreSelection(string courseCode)
    {
        // Saved before the refill and written back after it, so the reload leaves the calling
        // action's message and status on screen, unlike LoadCourses.
        var existingResult = CourseOperationResultTextBlock.Text;
        var existingStatus = CourseSetupStatusTextBlock.Text;

        _courseItems.Clear();

        foreach (var item in _courseSetupService.GetCourses())
        {
            _courseItems.Add(item);
        }

        CoursesDataGrid.ItemsSource = _courseItems;

        // Matches by exact, case-sensitive code; with no match the grid is left with no selection.
        var found = _courseItems.FirstOrDefault(x => x.CourseCode == courseCode);
        if (found is not null)
        {
            CoursesDataGrid.SelectedItem = found;
            // Brings the restored row into view when the list is longer than the grid.
            CoursesDataGrid.ScrollIntoView(found);
        }

        CourseOperationResultTextBlock.Text = existingResult;
        CourseSetupStatusTextBlock.Text = existingStatus;
    }

    /// <summary>
    /// Thin wrapper; the archive handler calls the service through it, while lock and delete call
    /// the service directly.
    /// </summary>
    private CourseOperationResultDto ArchiveCourse(string courseCode)
    {
        return _courseSetupService.ArchiveCourse(courseCode);
    }

}
