/*
 * Creates or edits one lesson schedule entry for a class group in a given slot and day. The
 * constructor keeps the slot context and fills the subject and instructor pickers. When an
 * existing entry is passed, it also pre-fills the fields from that entry. Save_Click opens its own
 * service scope and database context, reloads or creates the entry, copies the form values onto
 * it, saves, and closes with DialogResult true. Cancel_Click closes with false.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Domain.Entities;
using ZalneRel.Domain.Enums;

namespace ZalneRel.App.Views.Windows
{
    public partial class LessonEditDialog : Window
    {
        /// <summary>
        /// Slot context fixed at construction; Save_Click reads it only when creating a new entry.
        /// </summary>
        private readonly ClassGroup _class;
        private readonly int _slot;
        private readonly DateTime _day;
        private readonly string _from, _to;
        /// <summary>
        /// Null means the dialog creates a new entry. Otherwise only its ScheduleEntryId is used on
        /// save, to reload a tracked copy.
        /// </summary>
        private readonly ScheduleEntry? _existing;

        public LessonEditDialog(ClassGroup cls, int slot, DateTime day, string from, string to, ScheduleEntry? existing,
            IEnumerable<Subject> subjects, IEnumerable<Instructor> instructors)
        {
            InitializeComponent();
            _class = cls; _slot = slot; _day = day; _from = from; _to = to; _existing = existing;

            HeaderText.Text = $"{cls.Name} — Slot {slot} — {from}-{to}";
            SubjectCombo.ItemsSource = subjects.ToList();
            InstructorCombo.ItemsSource = instructors.ToList();

            if (existing != null)
            {
                TitleBox.Text = existing.Title;
                NotesBox.Text = existing.Notes ?? "";
                // The combo selects the object whose id matches. If none matches, FirstOrDefault
                // gives null and the combo stays empty, so saving is blocked until a subject is
                // picked.
                if (existing.SubjectId.HasValue)
                    SubjectCombo.SelectedItem = subjects.FirstOrDefault(s => s.SubjectId == existing.SubjectId.Value);
                if (existing.InstructorId.HasValue)
                    InstructorCombo.SelectedItem = instructors.FirstOrDefault(i => i.InstructorId == existing.InstructorId.Value);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var subject = SubjectCombo.SelectedItem as Subject;
            // A subject is required. The instructor is optional, and leaving it unselected clears
            // InstructorId.
            if (subject == null) { MessageBox.Show("Seleziona una materia"); return; }
            var inst = InstructorCombo.SelectedItem as Instructor;

            try
            {
                // A fresh scope gives a context that lives only for this save and is disposed when
                // the try block ends.
                using var scope = App.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();

                ScheduleEntry se;
                if (_existing != null)
                {
                    // Reloaded through this context so the edits below are tracked. First throws
                    // if the row no longer exists, and that lands in the catch.
                    se = db.ScheduleEntries.First(x => x.ScheduleEntryId == _existing.ScheduleEntryId);
                }
                else
                {
                    // New entries take course, class, slot, date (with the time of day dropped)
                    // and start and end times from the dialog's context, and are always of Lesson
                    // type.
                    se = new ScheduleEntry
                    {
                        CourseInstanceId = _class.CourseInstanceId,
                        ClassGroupId = _class.ClassGroupId,
                        SlotNumber = _slot,
                        EntryDate = _day.Date,
                        StartTime = Views.Pages.CalendarPage.ParseTime(_from),
                        EndTime = Views.Pages.CalendarPage.ParseTime(_to),
                        EntryType = ScheduleEntryType.Lesson
                    };
                    db.ScheduleEntries.Add(se);
                }

                se.SubjectId = subject.SubjectId;
                se.InstructorId = inst?.InstructorId;
                // A blank title falls back to the subject name. The colour is copied from the
                // subject, so it follows whichever subject is chosen now.
                se.Title = string.IsNullOrWhiteSpace(TitleBox.Text) ? subject.Name : TitleBox.Text.Trim();
                se.Notes = NotesBox.Text;
                se.ColorHex = subject.ColorHex;

                db.SaveChanges();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with its inputs, so the user can retry.
                MessageBox.Show("Errore: " + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
