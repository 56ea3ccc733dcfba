/*
 * Creates or edits a multiple-choice question template with a subject, an optional instructor,
 * question text and exactly four options stored as JSON. The constructor fills the combo boxes
 * and, for an existing id, the form fields; Save_Click validates the form and writes the record;
 * both close the window with a DialogResult. Loading and saving each open their own DI scope and
 * DbContext, so no entity or context is shared between them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalneRel.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZalneRel.App.Views.Windows
{
    public partial class QuestionEditDialog : Window
    {
        /// <summary>
        /// Null means a new question; otherwise the key of the template being edited, read again on
        /// save.
        /// </summary>
        private readonly Guid? _id;

        public QuestionEditDialog(Guid? id)
        {
            InitializeComponent();
            _id = id;
            // Must follow InitializeComponent, since LoadData writes to the named controls.
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                using var scope = App.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Infrastructure.Data.ZalneRelDbContext>();

                // Materie
                SubjectCombo.ItemsSource = db.Subjects.AsNoTracking()
                    .Where(s => s.IsActive)
                    .OrderBy(s => s.Name)
                    .ToList();

                // Docenti
                var teachers = db.Instructors.AsNoTracking()
                    .OrderBy(i => i.Name)
                    .ToList();
                // Unsaved placeholder at index 0 so the default selection means no instructor;
                // Save_Click turns it back into a null InstructorId.
                teachers.Insert(0, new Instructor { Name = "(nessuno)" });
                InstructorCombo.ItemsSource = teachers;
                InstructorCombo.SelectedIndex = 0;

                // Modifica esistente?
                if (_id.HasValue)
                {
                    var q = db.QuestionTemplates.AsNoTracking()
                        .FirstOrDefault(x => x.QuestionTemplateId == _id.Value);
                    // A missing row leaves the form blank and shows no message.
                    if (q == null) return;

                    // Matched by id to pick the instance that is actually in the bound list.
                    SubjectCombo.SelectedItem = (SubjectCombo.ItemsSource as IEnumerable<Subject>)?
                        .FirstOrDefault(s => s.SubjectId == q.SubjectId);

                    // A stored instructor that is not in the list gives a null selection, which
                    // Save_Click stores as no instructor.
                    if (q.InstructorId.HasValue)
                    {
                        InstructorCombo.SelectedItem = teachers
                            .FirstOrDefault(i => i.InstructorId == q.InstructorId.Value);
                    }

                    TextBox.Text = q.Text;

                    // Short or null option lists are padded with blank options so indexes 0–3
                    // exist, e.g. two stored options gain two empty ones. Options past the fourth
                    // are not shown and are dropped on the next save.
                    var opts = System.Text.Json.JsonSerializer
                        .Deserialize<List<QuestionOption>>(q.OptionsJson) ?? new List<QuestionOption>();
                    while (opts.Count < 4) opts.Add(new QuestionOption());

                    Opt1.Text = opts[0].Text; Correct1.IsChecked = opts[0].IsCorrect;
                    Opt2.Text = opts[1].Text; Correct2.IsChecked = opts[1].IsCorrect;
                    Opt3.Text = opts[2].Text; Correct3.IsChecked = opts[2].IsCorrect;
                    Opt4.Text = opts[3].Text; Correct4.IsChecked = opts[3].IsCorrect;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Errore caricamento: " + ex.Message);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var subj = SubjectCombo.SelectedItem as Subject;
            if (subj == null) { MessageBox.Show("Seleziona materia"); return; }
            if (string.IsNullOrWhiteSpace(TextBox.Text)) { MessageBox.Show("Inserisci testo domanda"); return; }

            // Only requires at least one correct option; several may be checked.
            if (Correct1.IsChecked != true && Correct2.IsChecked != true && Correct3.IsChecked != true && Correct4.IsChecked != true)
            { MessageBox.Show("Seleziona la risposta corretta"); return; }

            var opts = new List<QuestionOption>
            {
                new() { Text = Opt1.Text ?? "", IsCorrect = Correct1.IsChecked == true },
                new() { Text = Opt2.Text ?? "", IsCorrect = Correct2.IsChecked == true },
                new() { Text = Opt3.Text ?? "", IsCorrect = Correct3.IsChecked == true },
                new() { Text = Opt4.Text ?? "", IsCorrect = Correct4.IsChecked == true }
            };
            // Option texts are checked for blanks but stored untrimmed, unlike the question text.
            if (opts.Any(o => string.IsNullOrWhiteSpace(o.Text)))
            { MessageBox.Show("Compila tutte le 4 opzioni"); return; }

            try
            {
                using var scope = App.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Infrastructure.Data.ZalneRelDbContext>();

                QuestionTemplate target;
                if (_id.HasValue)
                {
                    // First throws if the row was deleted after loading; the catch below reports
                    // it and the dialog stays open.
                    target = db.QuestionTemplates.First(x => x.QuestionTemplateId == _id.Value);
                }
                else
                {
                    target = new QuestionTemplate();
                    db.QuestionTemplates.Add(target);
                }

                target.SubjectId = subj.SubjectId;

                // Docente (opzionale)
                var selectedInstructor = InstructorCombo.SelectedItem as Instructor;
                // Only a real instructor key is kept; the placeholder or an empty selection
                // becomes null.
                target.InstructorId = (selectedInstructor != null && selectedInstructor.InstructorId != Guid.Empty)
                    ? selectedInstructor.InstructorId
                    : (Guid?)null;

                target.Text = TextBox.Text.Trim();
                target.OptionsJson = System.Text.Json.JsonSerializer.Serialize(opts);
                // Saving always marks the template active, including one that was inactive before
                // editing.
                target.IsActive = true;

                db.SaveChanges();

                // Set only after SaveChanges succeeds, so the ShowDialog caller sees true only
                // when the data was written.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Errore salvataggio: " + ex.Message);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
