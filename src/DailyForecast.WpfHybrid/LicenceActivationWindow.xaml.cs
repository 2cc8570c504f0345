/*
 * Dialog that either activates a typed licence key or resolves the startup licence through the
 * licensing service, and exposes the outcome in LicenceState with DialogResult true. When given an
 * existing licence it pre-fills the current details, and a keyed licence turns the trial button
 * into a plain close. Both service calls run through RunAsync, which locks the window and shows
 * any error message.
 */
using System.Windows;
using DailyForecast.WpfHybrid.Licensing;

namespace DailyForecast.WpfHybrid;

internal partial class LicenceActivationWindow : Window
{
    private readonly DesktopLicensingService licensingService;
    private readonly DesktopLicenceState? currentLicenceState;

    internal LicenceActivationWindow(
        DesktopLicensingService licensingService,
        DesktopLicenceState? currentLicenceState = null)
    {
        this.licensingService = licensingService;
        this.currentLicenceState = currentLicenceState;
        InitializeComponent();
        PopulateCurrentLicence();
    }

    /// <summary>
    /// Starts as the current licence, so a caller reading it after a cancel or close still sees the
    /// prior state.
    /// </summary>
    internal DesktopLicenceState? LicenceState { get; private set; }

    private void PopulateCurrentLicence()
    {
        if (currentLicenceState is null)
        {
            return;
        }

        LicenceState = currentLicenceState;
        CurrentLicencePanel.Visibility = Visibility.Visible;
        CurrentPlanText.Text = currentLicenceState.Entitlement.PlanName;
        CurrentKeyText.Text = string.IsNullOrWhiteSpace(currentLicenceState.LicenceKey)
            ? "Trial entitlement"
            : currentLicenceState.LicenceKey;
        CurrentStatusText.Text = currentLicenceState.Entitlement.Status.ToString();

        // Whitespace keys count as none here, so a trial entitlement keeps the trial wording and
        // button.
        if (!string.IsNullOrWhiteSpace(currentLicenceState.LicenceKey))
        {
            InstructionText.Text = "This computer is already activated. Enter a different licence key below only if you want to replace the current activation.";
            LicenceKeyBox.Text = currentLicenceState.LicenceKey;
            ContinueTrialButton.Content = "Close";
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var licenceKey = LicenceKeyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(licenceKey))
        {
            StatusText.Text = "Enter a licence key first.";
            return;
        }

        await RunAsync(async () =>
        {
            var state = await licensingService.ActivateLicenceAsync(licenceKey);
            LicenceState = state;
            // Setting DialogResult needs the window to have been opened with ShowDialog.
            DialogResult = true;
            Close();
        });
    }

    private async void ContinueTrial_Click(object sender, RoutedEventArgs e)
    {
        // This checks only for null, so a licence with an empty key closes with false here even
        // though it is displayed as a trial entitlement.
        if (currentLicenceState?.LicenceKey is not null)
        {
            DialogResult = false;
            Close();
            return;
        }

        await RunAsync(async () =>
        {
            var state = await licensingService.ResolveStartupLicenceAsync();
            LicenceState = state;
            DialogResult = true;
            Close();
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        IsEnabled = false;
        StatusText.Text = "Contacting licensing service...";
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // On failure the message is shown and the window stays open for another try.
            StatusText.Text = ex.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
