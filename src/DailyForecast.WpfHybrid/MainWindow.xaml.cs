/*
 * Hosts the app in a WPF window: on load it resolves the licence, starts a local Blazor server
 * holding that licence, then initialises WebView2 with its own user data folder and navigates to
 * the server. Licensing and shell settings come from an optional JSON file overridden by
 * DAILYFORECAST_ environment variables. The licence state lives in one field shared with the host;
 * entering a key or following a dailyforecast: link with host refresh-licence replaces it and
 * restarts the server so the page picks it up. Startup and restart failures are shown in the
 * loading panel and appended to a log file.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DailyForecast.WpfHybrid.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DailyForecast.WpfHybrid;

public partial class MainWindow : Window
{
    private readonly HybridBlazorHost blazorHost;
    /// <summary>
    /// One cache instance is shared by every licensing service this window creates, so activation,
    /// refresh and startup read and write the same store.
    /// </summary>
    private readonly ProtectedLicenceCache licenceCache = new();
    private readonly WebView2 browser = new() { Visibility = Visibility.Visible };
    private readonly bool devMode;
    private readonly DesktopLicensingOptions licensingOptions;
    private readonly ShellOptions shellOptions;
    private DesktopLicenceState licenceState = null!;

    public MainWindow(bool devMode)
    {
        this.devMode = devMode;
        var configuration = LoadConfiguration();
        licensingOptions = LoadLicensingOptions(configuration);
        shellOptions = LoadShellOptions(configuration);
        // The host is created and given its URLs before InitializeComponent, but it is not started
        // until the licence is known in OnLoaded.
        blazorHost = new HybridBlazorHost(devMode);
        blazorHost.ApiBaseUrl = licensingOptions.ApiBaseUrl;
        blazorHost.ShopBaseUrl = licensingOptions.ShopBaseUrl;
        InitializeComponent();
        BrowserHost.Content = browser;

        Loaded += OnLoaded;
        SourceInitialized += OnSourceInitialized;
    }

    // Native dark caption / title bar.
    private void OnSourceInitialized(object? sender, EventArgs e) => DarkTitleBar.TryApply(this);

    /// <summary>
    /// Nothing awaits this async void handler, so every exception must be caught here rather than
    /// escape to the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "Initialising DailyForecast...";
            licenceState = await ResolveLicenceAsync();
            // The host must hold the licence before StartAsync, because a restart is what makes
            // the hosted UI pick up a new state.
            blazorHost.LicenceState = licenceState;

            StatusText.Text = "Starting local forecast server...";
            var serverUri = await blazorHost.StartAsync();

            StatusText.Text = "Loading your forecast...";
            BrowserHost.Visibility = Visibility.Visible;

            // Give WPF a render pass with the spinner visible before the WebView2 control
            // initialises and navigates. This avoids the app appearing visually stuck on a
            // fully blank client area during environment/runtime startup.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

            var environmentFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SolvoVik", "DailyForecast", "WebView2");
            Directory.CreateDirectory(environmentFolder);

            StatusText.Text = "Preparing desktop view...";
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: environmentFolder);
            // If initialisation outlasts 30 seconds, a TimeoutException with a runtime hint
            // reaches the catch below; the initialisation itself is not cancelled.
            await WithTimeout(
                browser.EnsureCoreWebView2Async(environment),
                TimeSpan.FromSeconds(30),
                "WebView2 did not initialise within 30 seconds. Check that the Microsoft Edge WebView2 Runtime is installed.");

            // Handlers are attached before the first navigation so links on the first page are
            // already intercepted.
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = devMode;
            browser.CoreWebView2.NavigationStarting += Browser_NavigationStarting;
            browser.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;

            StatusText.Text = "Opening DailyForecast...";
            await NavigateAsync(serverUri);
            // Hidden only after navigation succeeds; on any failure the panel stays up to show the
            // error text.
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            StatusText.Text = "DailyForecast could not start.";
            // Exception details appear on screen only in dev mode; the full exception is always
            // written to the log.
            DetailText.Text = devMode
                ? exception.Message
                : "Check your database settings, or restart DailyForecast with --dev for technical details.";
            WriteStartupError(exception);
            if (devMode) MessageBox.Show(this, exception.ToString(), "DailyForecast", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task<DesktopLicenceState> ResolveLicenceAsync()
    {
        var service = CreateLicensingService();
        // Reads the raw cache only to tell a first run apart; the service loads and verifies it
        // again itself.
        var cached = await licenceCache.LoadAsync();

        // First run: if there is no cached licence and the API is configured, offer the
        // activation window so an existing key can be entered before the startup licence check.
        if (licensingOptions.IsApiConfigured && cached is null)
        {
            var activationWindow = new LicenceActivationWindow(service, null) { Owner = this };
            // A confirmed dialog with a state skips the startup check; cancelling falls through to
            // ResolveStartupLicenceAsync, which may start a trial.
            if (activationWindow.ShowDialog() == true && activationWindow.LicenceState is not null)
                return activationWindow.LicenceState;
        }

        return await service.ResolveStartupLicenceAsync();
    }

    private DesktopLicensingService CreateLicensingService()
    {
        var machineSignature = new MachineSignatureService(licensingOptions);
        var verifier = new SignedEntitlementVerifier(licensingOptions);
        var apiClient = new LicensingApiClient(licensingOptions);
        return new DesktopLicensingService(licensingOptions, licenceCache, machineSignature, verifier, apiClient);
    }

    private async void LicenseKeyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The current state is handed to the dialog, and only a confirmed result with a state
        // replaces it and restarts the server.
        var activationWindow = new LicenceActivationWindow(CreateLicensingService(), licenceState) { Owner = this };
        if (activationWindow.ShowDialog() == true && activationWindow.LicenceState is not null)
        {
            licenceState = activationWindow.LicenceState;
            blazorHost.LicenceState = licenceState;
            try
            {
                // Restart errors are caught here because this async void handler has no caller to
                // report them to.
                await RestartHostedAppAsync("Applying your licence...");
            }
            catch (Exception exception)
            {
                StatusText.Text = "DailyForecast could not restart.";
                DetailText.Text = devMode
                    ? exception.Message
                    : "Restart DailyForecast to load your licence, or restart it with --dev for technical details.";
                WriteStartupError(exception);
            }
        }
    }

    private void CloseMenuItem_Click(object sender, RoutedEventArgs e) => Close();

    private void ViewHelpMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var helpUrl = string.IsNullOrWhiteSpace(shellOptions.HelpUrl)
            ? "https://help.example"
            : shellOptions.HelpUrl;

        var helpWindow = new HelpWindow(helpUrl, devMode) { Owner = this };
        helpWindow.Show();
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var helpUrl = string.IsNullOrWhiteSpace(shellOptions.HelpUrl)
            ? "https://help.example"
            : shellOptions.HelpUrl;

        // The About window can reopen the licence dialog through this callback, which runs the
        // same handler on the UI thread.
        var aboutWindow = new AboutWindow(licenceState, helpUrl,
                openLicenceDialog: () => Dispatcher.Invoke(() => LicenseKeyMenuItem_Click(this, new RoutedEventArgs())))
            { Owner = this };
        aboutWindow.ShowDialog();
    }

    // The hosted UI's dailyforecast:// links are intercepted here to reach the native
    // licensing flow (dailyforecast://refresh-licence). Everything else loads in place.
    private async void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "dailyforecast", StringComparison.OrdinalIgnoreCase))
            return;

        // Every dailyforecast: navigation is cancelled, so hosts other than refresh-licence simply
        // do nothing.
        e.Cancel = true;
        if (string.Equals(uri.Host, "refresh-licence", StringComparison.OrdinalIgnoreCase))
            await RefreshLicenceAndReloadAsync();
    }

    // target="_blank" web links open in the system browser rather than spawning a WebView2 popup;
    // other schemes (file:, program handlers) are not launched.
    private void Browser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled is set first, so a new-window request is always suppressed even when
        // OpenExternal refuses the URI.
        e.Handled = true;
        OpenExternal(e.Uri);
    }

    // Re-resolve the licence and restart the local server so the hosted UI reflects it.
    private async Task RefreshLicenceAndReloadAsync()
    {
        try
        {
            // Unlike first startup, refresh never shows the activation dialog; it goes straight to
            // the service's validate, trial and cache fallbacks.
            licenceState = await CreateLicensingService().ResolveStartupLicenceAsync();
            blazorHost.LicenceState = licenceState;
            await RestartHostedAppAsync("Checking for your updated licence...");
        }
        catch (Exception exception)
        {
            StatusText.Text = "Licence refresh failed.";
            DetailText.Text = devMode
                ? exception.Message
                : "Check your internet connection and try again.";
            WriteStartupError(exception);
        }
    }

    private async Task RestartHostedAppAsync(string statusText)
    {
        // The loading panel covers the page while the server is stopped; if a step throws, it
        // stays visible under the caller's error text.
        LoadingPanel.Visibility = Visibility.Visible;
        StatusText.Text = statusText;
        // The same host object is disposed and started again, and navigation uses whatever URI
        // this StartAsync returns.
        await blazorHost.DisposeAsync();
        var serverUri = await blazorHost.StartAsync();
        await NavigateAsync(serverUri);
        LoadingPanel.Visibility = Visibility.Collapsed;
    }

    private static void OpenExternal(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return;
        // Only absolute http and https URIs are launched through the shell; a file: or mailto:
        // link, for example, returns without opening anything.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target) ||
            (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) return;
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }

    private static IConfigurationRoot LoadConfiguration()
    {
        // Environment variables are added after the JSON file, so
        // DAILYFORECAST_Licensing__ApiBaseUrl overrides Licensing:ApiBaseUrl from the file; a
        // missing file is allowed.
        return new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.WpfHybrid.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables(prefix: "DAILYFORECAST_")
            .Build();
    }

    private static DesktopLicensingOptions LoadLicensingOptions(IConfiguration configuration)
    {
        var options = new DesktopLicensingOptions();
        // Binding leaves each property's default when its key is absent, so an empty section
        // yields local mode with no API.
        configuration.GetSection("Licensing").Bind(options);
        return options;
    }

    private static ShellOptions LoadShellOptions(IConfiguration configuration)
    {
        var options = new ShellOptions();
        configuration.GetSection("Shell").Bind(options);
        return options;
    }

    private async Task NavigateAsync(Uri serverUri)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView2 event handler.
        var navigation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before Source is set so the completion of this navigation cannot be missed.
        browser.NavigationCompleted += Navigated;
        browser.Source = serverUri;

        await WithTimeout(
            navigation.Task,
            TimeSpan.FromSeconds(30),
            $"DailyForecast local server started at {serverUri}, but the desktop browser did not finish loading within 30 seconds.");

        return;

        void Navigated(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // The handler removes itself on the first completion, so each call handles exactly one
            // navigation.
            browser.NavigationCompleted -= Navigated;
            if (args.IsSuccess) navigation.TrySetResult();
            else navigation.TrySetException(new InvalidOperationException($"DailyForecast loaded the local server, but WebView2 navigation failed: {args.WebErrorStatus}."));
        }
    }

    private static async Task WithTimeout(Task task, TimeSpan timeout, string timeoutMessage)
    {
        // The delay wins only while the task is still running; on timeout the original task is not
        // cancelled and keeps going.
        var completed = await Task.WhenAny(task, Task.Delay(timeout));
        if (!ReferenceEquals(completed, task)) throw new TimeoutException(timeoutMessage);
        // Awaiting the finished task rethrows its own exception, so failures surface as themselves
        // rather than as a timeout.
        await task;
    }

    private static void WriteStartupError(Exception exception)
    {
        try
        {
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DailyForecast", "Logs");
            Directory.CreateDirectory(logFolder);
            // Each failure is appended after a round-trip ISO 8601 local timestamp, followed by a
            // blank line.
            File.AppendAllText(Path.Combine(logFolder, "wpf-hybrid-startup.log"), $"[{DateTimeOffset.Now:O}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // The on-screen message remains the primary recovery path.
        }
    }

    /// <summary>
    /// The Closed event is raised only after the hosted server has been disposed, though nothing
    /// waits for this async void override.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        await blazorHost.DisposeAsync();
        base.OnClosed(e);
    }
}

internal sealed class ShellOptions
{
    public string HelpUrl { get; set; } = "https://help.example";
}
