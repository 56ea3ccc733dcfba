/*
 * Runs the license activation dialog. It shows the stored activation state and this machine's ID,
 * builds a license request text that can be copied to the clipboard, and activates a typed license
 * code through the online license service. The constructor fills the fields from the two profile
 * stores, then loads the machine ID, the state text, the request preview and the hint. On a
 * successful activation the name and organization go into both stores, and the dialog closes with
 * DialogResult true. On failure it stays open and shows the reason. A flag stops a second
 * activation from starting while one is still awaiting the server.
 */
using System.IO;
using System.Windows;

using ZalneRel.App.Services;
using ZalneRel.App.Services.Licensing;

namespace ZalneRel.App.Views.Windows
{
    public partial class LicenseActivationWindow : Window
    {
        /// <summary>
        /// The license profile is read when the window loads, when the state text is refreshed and
        /// after a successful activation. The operator profile is read only when the window loads
        /// and is overwritten on success.
        /// </summary>
        private readonly LicenseProfileStore _licenseProfileStore;
        private readonly OperatorProfileStore _operatorProfileStore;
        private readonly LicenseKeyService _onlineLicenseKeyService;
        private readonly MachineFingerprintService _machineFingerprintService;

        /// <summary>
        /// This is true from the start of ActivateButton_Click until its finally block runs. Clicks
        /// that arrive during the awaited server call return at once.
        /// </summary>
        private bool _isActivating;

        public LicenseActivationWindow(
            LicenseProfileStore licenseProfileStore,
            OperatorProfileStore operatorProfileStore,
            LicenseKeyService onlineLicenseKeyService,
            MachineFingerprintService machineFingerprintService)
        {
            InitializeComponent();

            _licenseProfileStore = licenseProfileStore;
            _operatorProfileStore = operatorProfileStore;
            _onlineLicenseKeyService = onlineLicenseKeyService;
            _machineFingerprintService = machineFingerprintService;

            // The order matters here. UpdateRequestPreview reads MachineIdTextBox, so
            // LoadMachineId has to run first. Otherwise the preview would show "<machine-id>"
            // until it was rebuilt.
            LoadExistingValues();
            LoadMachineId();
            RefreshCurrentStateText();
            UpdateRequestPreview();
            UpdateSuggestedHint();
        }

        private void LoadExistingValues()
        {
            var licenseProfile = _licenseProfileStore.Load();
            var operatorProfile = _operatorProfileStore.Load();

            // A value stored in the license profile wins. The operator profile is used only when
            // the license value is null, empty or whitespace.
            OperatorNameTextBox.Text = !string.IsNullOrWhiteSpace(licenseProfile.OperatorName)
                ? licenseProfile.OperatorName
                : operatorProfile.OperatorName;

            OrganizationTextBox.Text = !string.IsNullOrWhiteSpace(licenseProfile.Organization)
                ? licenseProfile.Organization
                : operatorProfile.Organization;

            // The license code comes only from the license profile. If it is blank, the box starts
            // empty and there is no fallback to the operator profile.
            LicenseCodeTextBox.Text = !string.IsNullOrWhiteSpace(licenseProfile.LicenseCode)
                ? licenseProfile.LicenseCode
                : string.Empty;
        }

        /// <summary>
        /// If getting the ID throws, the box shows "UNAVAILABLE" and the error goes to the status
        /// line. That text then appears in the request preview and is what the copy button would
        /// copy.
        /// </summary>
        private void LoadMachineId()
        {
            try
            {
                MachineIdTextBox.Text = _machineFingerprintService.GetMachineId();
            }
            catch (Exception ex)
            {
                MachineIdTextBox.Text = "UNAVAILABLE";
                StatusTextBlock.Text = "Machine ID error: " + ex.Message;
            }
        }

        private void RefreshCurrentStateText()
        {
            var profile = _licenseProfileStore.Load();

            if (profile.IsActivated)
            {
                // The activation time is stored in UTC and shown in local time. A profile marked
                // activated with no timestamp shows "Unknown".
                var activatedAtText = profile.ActivatedAtUtc.HasValue
                    ? profile.ActivatedAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")
                    : "Unknown";

                CurrentStateTextBlock.Text =
                    "Activated" + Environment.NewLine +
                    $"Operator: {profile.OperatorName}" + Environment.NewLine +
                    $"Organization: {profile.Organization}" + Environment.NewLine +
                    $"Activated at: {activatedAtText}";
            }
            else
            {
                CurrentStateTextBlock.Text = "Not activated";
            }
        }

        private void UpdateSuggestedHint()
        {
            if (SuggestedLicenseTextBlock is not null)
            {
                SuggestedLicenseTextBlock.Text = "Paste the license code received from the software provider.";
            }
        }

        /// <summary>
        /// Each field is trimmed, and a blank field becomes a placeholder. For example, an
        /// organization of "  Office 3  " gives "Office 3", and an empty one gives
        /// "&lt;organization&gt;". The date is taken when the method runs, so each rebuild gets a
        /// new timestamp.
        /// </summary>
        private void UpdateRequestPreview()
        {
            if (RequestPreviewTextBlock is null)
            {
                return;
            }

            var organization = string.IsNullOrWhiteSpace(OrganizationTextBox.Text)
                ? "<organization>"
                : OrganizationTextBox.Text.Trim();

            var machineId = string.IsNullOrWhiteSpace(MachineIdTextBox.Text)
                ? "<machine-id>"
                : MachineIdTextBox.Text.Trim();

            var operatorName = string.IsNullOrWhiteSpace(OperatorNameTextBox.Text)
                ? "<operator>"
                : OperatorNameTextBox.Text.Trim();

            RequestPreviewTextBlock.Text =
                "ZALNEREL LICENSE REQUEST" + Environment.NewLine +
                Environment.NewLine +
                $"Operator: {operatorName}" + Environment.NewLine +
                $"Organization: {organization}" + Environment.NewLine +
                $"Machine ID: {machineId}" + Environment.NewLine +
                $"Computer: {Environment.MachineName}" + Environment.NewLine +
                $"OS: {Environment.OSVersion.VersionString}" + Environment.NewLine +
                $"Software: ZalneRel" + Environment.NewLine +
                $"Date: {DateTime.UtcNow.ToLocalTime():dd/MM/yyyy HH:mm:ss}";
        }

        /// <summary>
        /// Only organization edits refresh the preview as the user types.
        /// RequestLicenseButton_Click rebuilds the preview before copying, so the copied text
        /// matches the current fields.
        /// </summary>
        private void OrganizationTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateRequestPreview();
        }

        private void CopyMachineIdButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failed machine ID lookup leaves "UNAVAILABLE" in the box, and that text is
                // copied as it is. Clipboard errors are shown on the status line instead of being
                // thrown.
                Clipboard.SetText(MachineIdTextBox.Text ?? string.Empty);
                StatusTextBlock.Text = "Machine ID copied to clipboard.";
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Copy error: " + ex.Message;
            }
        }

        private void RequestLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateRequestPreview();
                Clipboard.SetText(RequestPreviewTextBlock.Text);

                StatusTextBlock.Text = "License request copied to clipboard. Send it to the software provider.";

                MessageBox.Show(
                    "License request copied to clipboard.\n\n" +
                    "Send it to the software provider to receive your activation key.",
                    "Request License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Request error: " + ex.Message;
                MessageBox.Show(ex.ToString(), "Request License Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isActivating)
            {
                return;
            }

            try
            {
                // The flag is set before validation. The finally block clears it again on the
                // early validation returns too.
                _isActivating = true;

                var operatorName = OperatorNameTextBox.Text.Trim();
                var organization = OrganizationTextBox.Text.Trim();
                var licenseCode = LicenseCodeTextBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(operatorName))
                {
                    StatusTextBlock.Text = "Operator Name is required.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(organization))
                {
                    StatusTextBlock.Text = "Organization / Office is required.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(licenseCode))
                {
                    StatusTextBlock.Text = "License Code is required.";
                    return;
                }

                StatusTextBlock.Text = "Contacting license server...";

                // The await resumes on the UI thread, so the text boxes and the status line can be
                // updated directly after it.
                var result = await _onlineLicenseKeyService.ActivateAsync(licenseCode);

                if (!result.Success)
                {
                    // An empty status gives just the message. A status S with message M gives "[S]
                    // M".
                    var reason = string.IsNullOrWhiteSpace(result.Status)
                        ? result.Message
                        : $"[{result.Status}] {result.Message}";

                    StatusTextBlock.Text = "Activation failed: " + reason;

                    // The path is only built for display. It points under the local application
                    // data folder, and the code does not check that it exists.
                    var logDir = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ZalneRel", "logs");
                    MessageBox.Show(
                        "Activation failed." +
                        "\n\nServer response: " + reason +
                        "\n\nLog: " + logDir,
                        "License Activation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Keep the operator/organization fields in sync with what
                // the user just typed.
                var licenseProfile = _licenseProfileStore.Load();
                // Load, change and save keeps every other field of the license profile as it was
                // loaded. Only the name and organization are replaced.
                licenseProfile.OperatorName = operatorName;
                licenseProfile.Organization = organization;
                _licenseProfileStore.Save(licenseProfile);

                // The operator profile is replaced with a new object that also stores the license
                // code that was used.
                _operatorProfileStore.Save(new OperatorProfile
                {
                    OperatorName = operatorName,
                    Organization = organization,
                    LicenseCode = licenseCode
                });

                RefreshCurrentStateText();
                StatusTextBlock.Text = "Activation successful.";
                // ShowDialog returns this value to the caller. LicenseInvalidatedWindow, for
                // example, treats true as a successful reactivation.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Activation error: " + ex.Message;
                MessageBox.Show(ex.ToString(), "License Activation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isActivating = false;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller that no activation took place.
            DialogResult = false;
            Close();
        }
    }
}
