/*
 * Shows the reason a license was invalidated and offers two choices: reactivate through
 * LicenseActivationWindow, or exit. Reactivated and DialogResult both report which choice was
 * made.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ZalneRel.App.Views.Windows
{
    public partial class LicenseInvalidatedWindow : Window
    {
        public bool Reactivated { get; private set; }

        public LicenseInvalidatedWindow(string reason)
        {
            InitializeComponent();
            ReasonText.Text = reason;
        }

        private void OnEnterKey(object sender, RoutedEventArgs e)
        {
            var win = App.Services.GetRequiredService<LicenseActivationWindow>();
            win.Owner = this;

            // Only a true result from the activation dialog closes this window. After a cancel or
            // a failure it stays open, so the user can try again or exit.
            if (win.ShowDialog() == true)
            {
                Reactivated = true;
                DialogResult = true;
                Close();
            }
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Reactivated = false;
            DialogResult = false;
            Close();
        }
    }
}
