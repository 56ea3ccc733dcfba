/*
 * Records a period with no classes for one course instance. Both date pickers start on the given
 * day. After validation, the period is saved as a NonCoursePeriod through a database context taken
 * from a new dependency injection scope.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ZalneRel.App.Views.Windows
{
    public partial class NonCourseDialog : Window
    {
        private readonly Guid _courseId;

        public NonCourseDialog(Guid courseId, DateTime defaultDay)
        {
            InitializeComponent();
            _courseId = courseId;

            FromDate.SelectedDate = defaultDay;
            ToDate.SelectedDate = defaultDay;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Both dates are required, and the same day for both is allowed. Keeping both at the
            // default day gives a one-day period.
            if (FromDate.SelectedDate == null || ToDate.SelectedDate == null ||
                ToDate.SelectedDate < FromDate.SelectedDate)
            {
                MessageBox.Show("Date non valide");
                return;
            }

            try
            {
                // Disposing the scope at the end of the method also disposes the context. Each
                // save therefore uses its own short-lived context.
                using var scope = App.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<ZalneRel.Infrastructure.Data.ZalneRelDbContext>();

                // .Date removes any time of day, so the stored bounds are whole days.
                db.NonCoursePeriods.Add(new ZalneRel.Domain.Entities.NonCoursePeriod
                {
                    CourseInstanceId = _courseId,
                    FromDate = FromDate.SelectedDate.Value.Date,
                    ToDate = ToDate.SelectedDate.Value.Date,
                    Reason = ReasonBox.Text ?? ""
                });

                db.SaveChanges();

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On error the dialog stays open with the same input, so the user can correct it
                // and save again.
                MessageBox.Show("Errore: " + ex.Message);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
