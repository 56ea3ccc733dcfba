/*
 * Builds a new course from a form with a title, a date range, an optional student total and
 * selected instructors. The form also has an editable list of subjects and up to six classes, each
 * class holding six hourly slots. Subjects and Classes are observable collections bound to their
 * lists. The constructor seeds them with two subjects and one class, and add and remove buttons
 * edit them in place. Remove buttons find their row through the element's Tag. Each database call
 * opens its own DI scope and context. Create_Click validates the form, then adds the course,
 * subjects, class groups and instructor links to one context and saves them with a single
 * SaveChanges.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalneRel.App.Views.Windows;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ZalneRel.App.Views.Pages;

/// <summary>
/// Pagina creazione corso a wizard.
/// </summary>
public partial class CourseWizardPage : Page
{
    /// <summary>
    /// Colors handed out in turn by NextColor; the first two equal the colors of the default
    /// subjects.
    /// </summary>
    private static readonly string[] Palette =
    {
        "#1E88E5","#43A047","#FB8C00","#8E24AA",
        "#E53935","#00ACC1","#7CB342","#5E35B1"
    };

    // -- VM bound items --
    public ObservableCollection<SubjectVm> Subjects { get; } = new();
    /// <summary>
    /// Bound to ClassesList; AddClass_Click caps it at six entries.
    /// </summary>
    public ObservableCollection<ClassVm> Classes { get; } = new();

    public CourseWizardPage()
    {
        InitializeComponent();
        // Defaults to today through 30 days later, which already passes the end-after-start check
        // in Create_Click.
        StartDatePicker.SelectedDate = System.DateTime.Today;
        EndDatePicker.SelectedDate = System.DateTime.Today.AddDays(30);
        SubjectsList.ItemsSource = Subjects;
        ClassesList.ItemsSource = Classes;
        // Instructors are loaded before the defaults, so a database error shows in StatusText
        // before any other status.
        LoadInstructors();
        AddDefaultSubjects();
        AddDefaultClass();
    }

    // -------------------------
    // Defaults
    // -------------------------
    private void AddDefaultSubjects()
    {
        // Two starting subjects, so the form opens with the one subject Create_Click requires.
        Subjects.Add(new SubjectVm { Name = "Materia 1", ColorHex = "#1E88E5" });
        Subjects.Add(new SubjectVm { Name = "Materia 2", ColorHex = "#43A047" });
    }

    private void AddDefaultClass()
    {
        var c = NewClass("Classe A");
        Classes.Add(c);
    }

    /// <summary>
    /// Builds six one-hour slots numbered 1 to 6, running from 08:00 to 14:00: slot 1 is
    /// 08:00–09:00, slot 6 is 13:00–14:00. The "00" format pads the hour, so 8 becomes "08".
    /// </summary>
    private static ClassVm NewClass(string name)
    {
        var cls = new ClassVm { Name = name, StudentCount = 0 };
        var hour = 8;
        for (var i = 1; i <= 6; i++)
        {
            cls.Slots.Add(new SlotVm
            {
                Slot = i,
                From = $"{hour:00}:00",
                To = $"{hour + 1:00}:00"
            });
            hour += 1;
        }
        return cls;
    }

    // -------------------------
    // Instructors
    // -------------------------
    private void LoadInstructors()
    {
        try
        {
            // Scope and context are disposed when the method returns; AsNoTracking fits rows that
            // are only displayed.
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
            var list = db.Instructors
                .AsNoTracking()
                .OrderBy(x => x.Name)
                .ToList();
            // A new list replaces ItemsSource on each call, so after an add the list shows the
            // database's current rows in name order.
            InstructorsList.ItemsSource = list;
            InstructorsList.DisplayMemberPath = "Name";
        }
        catch (Exception ex)
        {
            // On failure the list keeps its previous contents and only the status text reports the
            // error.
            StatusText.Text = "Errore caricamento istruttori: " + ex.Message;
        }
    }

    private void AddInstructor_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddInstructorWindow
        {
            Owner = Window.GetWindow(this)
        };

        var result = dialog.ShowDialog();
        // Cancel, close, or a dialog that set no instructor all return here with nothing saved.
        if (result != true || dialog.CreatedInstructor is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(dialog.CreatedInstructor.Name))
        {
            StatusText.Text = "Nome istruttore richiesto.";
            return;
        }

        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
            // The dialog's instance itself is added and saved; LoadInstructors then reads the list
            // again.
            db.Instructors.Add(dialog.CreatedInstructor);
            db.SaveChanges();

            StatusText.Text = "Istruttore aggiunto: " + dialog.CreatedInstructor.Name;
            LoadInstructors();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Errore salvataggio istruttore: " + ex.Message;
        }
    }

    // -------------------------
    // Subjects
    // -------------------------
    private void AddSubject_Click(object sender, RoutedEventArgs e)
    {
        // The name comes from the count: with 3 subjects the new one is "Materia 4". After a
        // removal names can repeat; removing one of three and adding gives "Materia 3".
        Subjects.Add(new SubjectVm
        {
            Name = $"Materia {Subjects.Count + 1}",
            ColorHex = NextColor()
        });
    }

    private void RemoveSubject_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its row item; a Tag of another type removes nothing.
        if (((FrameworkElement)sender).Tag is SubjectVm sv) Subjects.Remove(sv);
    }

    // -------------------------
    // Classes
    // -------------------------
    private void AddClass_Click(object sender, RoutedEventArgs e)
    {
        // The cap of six keeps generated class letters within A to F.
        if (Classes.Count >= 6)
        {
            StatusText.Text = "Massimo 6 classi";
            return;
        }
        // The letter comes from the count: with 2 classes, 'A' + 2 gives "Classe C".
        Classes.Add(NewClass($"Classe {(char)('A' + Classes.Count)}"));
    }

    private void RemoveClass_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is ClassVm cv) Classes.Remove(cv);
    }

    /// <summary>
    /// Cycles the palette by subject count: the 9th subject (count 8) takes index 0 again.
    /// </summary>
    private string NextColor()
        => Palette[Subjects.Count % Palette.Length];

    // -------------------------
    // Create
    // -------------------------
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order and the first failure stops with its message; nothing touches the
        // database until all pass.
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            StatusText.Text = "Titolo richiesto";
            return;
        }
        if (StartDatePicker.SelectedDate is not System.DateTime start)
        {
            StatusText.Text = "Data inizio richiesta";
            return;
        }
        // The end date must be strictly after the start, so equal dates are rejected.
        if (EndDatePicker.SelectedDate is not System.DateTime end || end <= start)
        {
            StatusText.Text = "Data fine non valida";
            return;
        }
        if (Classes.Count == 0)
        {
            StatusText.Text = "Almeno una classe richiesta";
            return;
        }
        if (Subjects.Count == 0)
        {
            StatusText.Text = "Almeno una materia richiesta";
            return;
        }

        // Empty, non-numeric or negative input becomes 0 instead of blocking creation.
        if (!int.TryParse(StudentCountBox.Text, out var totalStudents) || totalStudents < 0)
            totalStudents = 0;

        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();

            // The trimmed title fills both CourseName and Title; a new course starts as "Planned".
            var course = new CourseInstance
            {
                CourseName = TitleBox.Text.Trim(),
                Title = TitleBox.Text.Trim(),
                StartDate = start,
                EndDate = end,
                StudentCount = totalStudents,
                Status = "Planned"
            };
            db.CourseInstances.Add(course);

            // Blank-named subjects are skipped. ShortCode is the first four characters of the
            // untrimmed name, upper-cased: "Materia 1" gives "MATE", "Art" gives "ART".
            foreach (var s in Subjects.Where(x => !string.IsNullOrWhiteSpace(x.Name)))
            {
                db.Subjects.Add(new Subject
                {
                    Name = s.Name.Trim(),
                    ColorHex = s.ColorHex,
                    ShortCode = s.Name.Length > 4 ? s.Name.Substring(0, 4).ToUpper() : s.Name.ToUpper()
                });
            }

            // OrderIndex follows list order: 0, 1, 2 and so on.
            var order = 0;
            foreach (var c in Classes)
            {
                // Slots are stored as a JSON array with lowercase keys, e.g.
                // [{"slot":1,"from":"08:00","to":"09:00"}, ...].
                db.ClassGroups.Add(new ClassGroup
                {
                    CourseInstanceId = course.CourseInstanceId,
                    Name = c.Name,
                    OrderIndex = order++,
                    StudentCount = c.StudentCount,
                    DailySlotsJson = System.Text.Json.JsonSerializer.Serialize(
                        c.Slots.Select(x => new { slot = x.Slot, from = x.From, to = x.To }))
                });
            }

            // Cast expects every selected item to be an Instructor, as LoadInstructors binds; no
            // selection adds no links.
            foreach (Instructor inst in InstructorsList.SelectedItems.Cast<Instructor>())
            {
                db.CourseInstructors.Add(new CourseInstructor
                {
                    CourseInstanceId = course.CourseInstanceId,
                    InstructorId = inst.InstructorId
                });
            }

            // All added rows are written in one SaveChanges; on an exception the catch shows the
            // message in the status text and the full exception in a dialog.
            db.SaveChanges();

            StatusText.Text = $"Corso creato (Id={course.CourseInstanceId})";
            MessageBox.Show("Corso creato con successo. Vai al Calendario per pianificare le lezioni.", "OK", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Errore: " + ex.Message;
            MessageBox.Show(ex.ToString(), "Errore creazione", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // =====================
    // VM types (public for XAML)
    // =====================
    public sealed class SubjectVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Name raises no change notification; edits from bound controls still reach it.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Used until ColorHex is set.
        /// </summary>
        private string _colorHex = "#90A4AE"; // grigio di default

        /// <summary>
        /// Hex string, es. "#1E88E5". Aggiorna anche ColorBrush per il binding colore.
        /// </summary>
        public string ColorHex
        {
            get => _colorHex;
            set
            {
                // ColorBrush is computed from _colorHex and has no setter, so its change is raised
                // here too to refresh the swatch.
                _colorHex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorHex)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorBrush)));
            }
        }

        /// <summary>
        /// Brush usata da XAML per il mini-box colore materia.
        /// </summary>
        public Brush ColorBrush
        {
            get
            {
                try
                {
                    // A string that does not parse as a color makes the conversion throw, and the
                    // swatch falls back to gray.
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(_colorHex));
                }
                catch
                {
                    return Brushes.Gray;
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Riga slot orario per una classe: identificatore, orario di inizio (From) e fine (To).
    /// Le stringhe vengono serializzate in JSON per la colonna DailySlotsJson.
    /// </summary>
    public sealed class SlotVm
    {
        /// <summary>
        /// Numbered 1 to 6 by NewClass, in order.
        /// </summary>
        public int Slot { get; set; }
        public string From { get; set; } = "08:00";
        public string To { get; set; } = "09:00";
    }

    public sealed class ClassVm
    {
        public string Name { get; set; } = "";
        public int StudentCount { get; set; }
        /// <summary>
        /// ClassVm raises no notifications; Create_Click reads Name, StudentCount and Slots only
        /// when the course is saved.
        /// </summary>
        public ObservableCollection<SlotVm> Slots { get; set; } = new();
    }
}
