/*
 * Shows build, runtime and licence details in an about dialog and lets the user copy them, open
 * help, or reopen the licence dialog. The constructor stores its inputs, builds the XAML tree,
 * then fills the text blocks and two clipboard summaries once. The licence state is read only at
 * that point, so a later licence change shows only in a newly created window. Dark title bar
 * styling waits for SourceInitialized.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using DailyForecast.WpfHybrid.Licensing;

namespace DailyForecast.WpfHybrid;

internal partial class AboutWindow : Window
{
    private readonly DesktopLicenceState licenceState;
    private readonly string helpUrl;
    private readonly Action openLicenceDialog;
    private string versionSummary = string.Empty;
    private string licenceSummary = string.Empty;

    public AboutWindow(DesktopLicenceState licenceState, string helpUrl, Action openLicenceDialog)
    {
        this.licenceState = licenceState;
        // A null, blank or whitespace help URL falls back to the built-in default, so
        // ViewHelp_Click always has a target.
        this.helpUrl = string.IsNullOrWhiteSpace(helpUrl) ? "https://forecaster.example" : helpUrl;
        this.openLicenceDialog = openLicenceDialog;
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.TryApply(this);
        PopulateDetails();
    }

    private void PopulateDetails()
    {
        var assembly = typeof(AboutWindow).Assembly;
        var assemblyName = assembly.GetName();
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var versionText = string.IsNullOrWhiteSpace(version)
            ? assemblyName.Version?.ToString() ?? "Unknown"
            : version;
        var runtime = RuntimeInformation.FrameworkDescription;
        var licenceText = licenceState?.Entitlement.PlanName ?? "Unknown";
        var licenceStatus = licenceState?.Entitlement.Status.ToString() ?? "Unknown";

        VersionText.Text = versionText;
        RuntimeText.Text = runtime;
        LicenceText.Text = licenceText;
        StatusText.Text = licenceStatus;

        versionSummary = $"DailyForecast Desktop{Environment.NewLine}Version: {versionText}{Environment.NewLine}Runtime: {runtime}";
        licenceSummary = $"Licence: {licenceText}{Environment.NewLine}Status: {licenceStatus}{Environment.NewLine}Source: {licenceState?.Source ?? "Unknown"}";
    }

    private void CopyVersion_Click(object sender, RoutedEventArgs e)
        => System.Windows.Clipboard.SetText(versionSummary);

    private void CopyLicence_Click(object sender, RoutedEventArgs e)
        => System.Windows.Clipboard.SetText(licenceSummary);

    private void ViewHelp_Click(object sender, MouseButtonEventArgs e)
    {
        // UseShellExecute lets the shell open the URL in the default browser instead of treating
        // it as an executable.
        Process.Start(new ProcessStartInfo(helpUrl) { UseShellExecute = true });
    }

    private void CheckLicence_Click(object sender, MouseButtonEventArgs e)
    {
        openLicenceDialog?.Invoke();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
