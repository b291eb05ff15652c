/*
 * Gates the app behind a license dialog: it reads the license state from App.License, shows only
 * the panels that fit that state, and closes with DialogResult true once an activation, a trial
 * start or a server recheck leaves the app usable. RefreshView rebuilds the whole layout from
 * App.License.Current, while click handlers either call it again or toggle panels directly for
 * sub-steps such as changing the key or entering the trial email. Activation runs through
 * TryActivateAsync, which can open a device-limit list whose buttons deactivate another device and
 * then retry with the same key. All progress and error text goes through ShowMessage, so each
 * message replaces the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DRANOTRA.Core.Models;
using DRANOTRA.Studio.Localization;

namespace DRANOTRA.Studio.License
{
    /// <summary>
    /// Tela de licenca mostrada antes do app abrir: ativar chave, trial embutido ou retry de servidor.
    /// </summary>
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Used both as the browser target and as the fallback text shown when launching the
        /// browser fails.
        /// </summary>
        private const string BuyUrl = "https://shop.example/#licenca";

        public LicenseWindow()
        {
            InitializeComponent();
            DarkTitleBar.Apply(this);
            // Building the view here means the window opens already matching the current license
            // state.
            RefreshView();
        }

        private void RefreshView()
        {
            var st = App.License.Current;
            HardwareIdText.Text = st.HardwareId;

            // All seven panels are collapsed first so each case only switches on what it needs; a
            // status not matched below leaves every panel collapsed and the subtitle unchanged.
            foreach (var panel in new UIElement[]
            {
                RetryPanel, BuyPanel, ActivationPanel,
                TrialOfferPanel, TrialPanel, ActivatedPanel,
                DeviceLimitPanel
            })
                panel.Visibility = Visibility.Collapsed;

            // Reset to the primary style on every refresh because the trial cases switch it to
            // secondary, and that styling would otherwise persist into later refreshes.
            SetActivateButtonPrimary(true);

            switch (st.Status)
            {
                // NotActivated is the only state that offers the trial panel.
                case LicenseStatus.NotActivated:
                    ActivationPanel.Visibility = Visibility.Visible;
                    TrialOfferPanel.Visibility = Visibility.Visible;
                    StatusSubtitleText.Text = LocalizationManager.Get("LIC_NotActivated");
                    break;

                case LicenseStatus.Active:
                    ShowActivatedPanel(st);
                    StatusSubtitleText.Text = LocalizationManager.Get("LIC_Active");
                    break;

                // Grace period shows the same activated panel as Active; only the subtitle
                // differs.
                case LicenseStatus.GracePeriod:
                    ShowActivatedPanel(st);
                    StatusSubtitleText.Text = LocalizationManager.Get("LIC_GracePeriod");
                    break;

                case LicenseStatus.Expired:
                    ActivationPanel.Visibility = Visibility.Visible;
                    StatusSubtitleText.Text = LocalizationManager.Get("LIC_Expired");
                    break;

                case LicenseStatus.Trial:
                    BuyPanel.Visibility = Visibility.Visible;
                    ActivationPanel.Visibility = Visibility.Visible;
                    SetActivateButtonPrimary(false);
                    // Ceiling rounds partial days up: 2.3 days left gives 3, and 0.4 gives 1,
                    // which selects the last-day text, as does any zero or negative remainder.
                    int daysLeft = (int)Math.Ceiling(App.License.TrialTimeLeft.TotalDays);
                    StatusSubtitleText.Text = daysLeft <= 1
                        ? LocalizationManager.Get("LIC_TrialUltimoDia")
                        : string.Format(LocalizationManager.Get("LIC_Trial"), daysLeft);
                    break;

                case LicenseStatus.TrialExpired:
                    BuyPanel.Visibility = Visibility.Visible;
                    ActivationPanel.Visibility = Visibility.Visible;
                    SetActivateButtonPrimary(false);
                    StatusSubtitleText.Text = LocalizationManager.Get("LIC_TrialExpired");
                    break;

                case LicenseStatus.NeedsInternet:
                    RetryPanel.Visibility = Visibility.Visible;
                    // The subtitle key depends on whether the state being rechecked is a trial.
                    StatusSubtitleText.Text = LocalizationManager.Get(st.IsTrial
                        ? "LIC_NeedsInternetTrial"
                        : "LIC_NeedsInternet");
                    break;
            }
        }

        private void SetActivateButtonPrimary(bool primary)
        {
            ActivateButton.Background = (Brush)Application.Current.Resources[
                primary ? "DranotraAccentBrush" : "DranotraSurfaceLightBrush"];
            ActivateButton.Foreground = primary
                ? new SolidColorBrush(Color.FromRgb(0x10, 0x12, 0x14))
                : (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"];
        }

        private void ShowActivatedPanel(LicenseStatusInfo status)
        {
            ActivatedPanel.Visibility = Visibility.Visible;
            // The timestamp is converted to local time and shown as day/month/year with a 24-hour
            // clock; a null value shows "--".
            LastValidatedText.Text = status.LastValidatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "--";
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming keeps pasted leading or trailing whitespace out of the key sent for
            // activation.
            await TryActivateAsync(LicenseKeyTextBox.Text.Trim());
        }

        private async System.Threading.Tasks.Task TryActivateAsync(string key)
        {
            // The button stays disabled while the request runs, so a second click cannot start a
            // parallel activation, and any device list from an earlier attempt is hidden.
            ActivateButton.IsEnabled = false;
            DeviceLimitPanel.Visibility = Visibility.Collapsed;
            ShowMessage(LocalizationManager.Get("LIC_Validando"), isError: false);
            LicenseValidationResult result = await App.License.ActivateAsync(key);
            ActivateButton.IsEnabled = true;

            ShowMessage(result.Message, isError: !result.IsValid);
            if (result.IsValid)
            {
                // Setting DialogResult closes the dialog and reports success to the code that
                // showed it.
                DialogResult = true;
                return;
            }

            // The key is passed along so the deactivate buttons can retry activation with it.
            if (result.DeviceLimitReached)
                ShowDeviceLimitPanel(key, result.ActiveDevices);
        }

        private void ShowDeviceLimitPanel(string licenseKey, List<ActiveDeviceInfo> devices)
        {
            // Rows from an earlier display are removed so the list is not duplicated.
            DeviceListPanel.Children.Clear();
            foreach (ActiveDeviceInfo device in devices)
            {
                // Each row has a star column for the device text and an auto column for its
                // button.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var idText = new TextBlock
                {
                    Text = device.HardwareId + "\n" + device.ActivatedAt,
                    Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(idText, 0);
                row.Children.Add(idText);

                var removeButton = new Button
                {
                    Content = LocalizationManager.Get("LIC_DesativarEUsarAqui"),
                    Height = 30,
                    Padding = new Thickness(10, 0, 10, 0),
                    Background = (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"],
                    Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"],
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                Grid.SetColumn(removeButton, 1);
                // The lambda captures this iteration's device, so each button deactivates its own
                // hardware id.
                removeButton.Click += async (_, _) => await DeactivateAndRetryAsync(licenseKey, device.HardwareId);
                row.Children.Add(removeButton);

                DeviceListPanel.Children.Add(row);
            }
            DeviceLimitPanel.Visibility = Visibility.Visible;
        }

        private async System.Threading.Tasks.Task DeactivateAndRetryAsync(string licenseKey, string hardwareIdToRemove)
        {
            // Hiding the list while the request runs keeps further remove buttons out of reach.
            DeviceLimitPanel.Visibility = Visibility.Collapsed;
            ShowMessage(LocalizationManager.Get("LIC_Validando"), isError: false);
            // The deactivation result is not inspected; the retry that follows decides what the
            // user sees, and it can show the device list again if the limit still holds.
            await App.License.DeactivateDeviceAsync(licenseKey, hardwareIdToRemove);
            await TryActivateAsync(licenseKey);
        }

        /// <summary>
        /// Only panels and text change here; the stored license state is untouched, and a later
        /// RefreshView restores the normal layout.
        /// </summary>
        private void ChangeKeyButton_Click(object sender, RoutedEventArgs e)
        {
            LicenseKeyTextBox.Text = "";
            MessageText.Visibility = Visibility.Collapsed;
            ActivatedPanel.Visibility = Visibility.Collapsed;
            ActivationPanel.Visibility = Visibility.Visible;
            StatusSubtitleText.Text = LocalizationManager.Get("LIC_NovaChaveInfo");
        }

        private void TrialOfferButton_Click(object sender, RoutedEventArgs e)
        {
            MessageText.Visibility = Visibility.Collapsed;
            ActivationPanel.Visibility = Visibility.Collapsed;
            TrialOfferPanel.Visibility = Visibility.Collapsed;
            TrialPanel.Visibility = Visibility.Visible;
            StatusSubtitleText.Text = LocalizationManager.Get("LIC_TesteTitulo");
            TrialEmailTextBox.Focus();
        }

        private void TrialBackButton_Click(object sender, RoutedEventArgs e)
        {
            // RefreshView rebuilds from the license state, which also collapses the trial panel.
            MessageText.Visibility = Visibility.Collapsed;
            RefreshView();
        }

        private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
        {
            string email = TrialEmailTextBox.Text.Trim();
            if (email.Length < 6 || !email.Contains('@') || !email.Contains('.'))
            {
                ShowMessage(LocalizationManager.Get("LIC_EmailInvalido"), isError: true);
                return;
            }

            SendCodeButton.IsEnabled = false;
            ShowMessage(LocalizationManager.Get("LIC_EnviandoCodigo"), isError: false);
            TrialResult result = await App.License.RequestTrialCodeAsync(email);
            SendCodeButton.IsEnabled = true;

            if (!result.Ok)
            {
                ShowMessage(result.Message, isError: true);
                return;
            }

            ShowMessage(LocalizationManager.Get("LIC_CodigoEnviado"), isError: false);
            // After a successful send the button turns into a secondary-styled resend button and
            // the code entry appears; on failure the label and style stay as they were.
            SendCodeButton.Content = LocalizationManager.Get("LIC_ReenviarCodigo");
            SendCodeButton.Background = (Brush)Application.Current.Resources["DranotraSurfaceLightBrush"];
            SendCodeButton.Foreground = (Brush)Application.Current.Resources["DranotraTextPrimaryBrush"];
            TrialCodePanel.Visibility = Visibility.Visible;
            TrialCodeTextBox.Focus();
        }

        private async void StartTrialButton_Click(object sender, RoutedEventArgs e)
        {
            // Only digits are kept, so "123 456" or "123-456" becomes "123456"; anything other
            // than exactly six digits is rejected before any server call.
            string code = new string(TrialCodeTextBox.Text.Where(char.IsDigit).ToArray());
            if (code.Length != 6)
            {
                ShowMessage(LocalizationManager.Get("LIC_CodigoInvalido"), isError: true);
                return;
            }

            StartTrialButton.IsEnabled = false;
            ShowMessage(LocalizationManager.Get("LIC_IniciandoTeste"), isError: false);
            // The email is read again from the textbox, so an edit made after the code was sent
            // changes what is submitted.
            TrialResult result = await App.License.StartTrialAsync(TrialEmailTextBox.Text.Trim(), code);
            StartTrialButton.IsEnabled = true;

            // Both the server's Ok and a usable current state are required; Ok without a usable
            // state is reported with the trial-expired text.
            if (result.Ok && App.License.Current.CanUseApp)
            {
                DialogResult = true;
                return;
            }

            // A failed request shows the server's message instead.
            ShowMessage(result.Ok
                ? LocalizationManager.Get("LIC_TrialExpired")
                : result.Message, isError: true);
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute opens the link through the shell's default handler; if that
                // throws, the link is shown in the message area instead.
                Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true });
            }
            catch
            {
                ShowMessage(BuyUrl, isError: false);
            }
        }

        /// <summary>
        /// "Ja comprei / tentar de novo": conta a assinatura do zero, como numa partida nova
        /// (o cliente pode ter comprado ha minutos, com o trial vencido localmente).
        /// </summary>
        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            RetryButton.IsEnabled = false;
            ShowMessage(LocalizationManager.Get("LIC_Conferindo"), isError: false);

            // The full startup check is rerun rather than an activation, so a purchase completed
            // after the local trial ran out can be picked up.
            LicenseStatusInfo status = await App.License.CheckOnStartupAsync();
            RetryButton.IsEnabled = true;

            if (status.CanUseApp)
            {
                DialogResult = true;
                return;
            }

            // RefreshView reads App.License.Current, not the returned status; afterwards only
            // NeedsInternet keeps an error visible, and otherwise the progress message is hidden.
            RefreshView();
            if (status.Status == LicenseStatus.NeedsInternet)
                ShowMessage(LocalizationManager.Get("LIC_SemInternet"), isError: true);
            else
                MessageText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The one message area shared by every flow; the error flag chooses between a fixed color
        /// and the accent brush.
        /// </summary>
        private void ShowMessage(string message, bool isError)
        {
            MessageText.Text = message;
            MessageText.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(0xC0, 0x64, 0x5A))
                : (Brush)Application.Current.Resources["DranotraAccentBrush"];
            MessageText.Visibility = Visibility.Visible;
        }
    }
}
