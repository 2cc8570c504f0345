/*
 * Shows the online help page inside an embedded WebView2 browser. On Loaded it creates a browser
 * environment with its own data folder, attaches it, and navigates. A loading panel stays visible
 * until then, and any failure replaces the status text instead of closing the window.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DailyForecast.WpfHybrid;

internal partial class HelpWindow : Window
{
    private readonly WebView2 browser = new() { Visibility = Visibility.Visible };
    private readonly string helpUrl;
    private readonly bool devMode;

    public HelpWindow(string helpUrl, bool devMode)
    {
        this.helpUrl = string.IsNullOrWhiteSpace(helpUrl) ? "https://forecaster.example" : helpUrl;
        this.devMode = devMode;
        InitializeComponent();
        HelpBrowserHost.Content = browser;
        Loaded += OnLoaded;
        SourceInitialized += (_, _) => DarkTitleBar.TryApply(this);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var environmentRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SolvoVik",
                "DailyForecast",
                "HelpWebView2");
            // The browser keeps its profile data in this per-user folder, which is created first
            // so the environment has a writable location.
            Directory.CreateDirectory(environmentRoot);

            var environment = await CoreWebView2Environment.CreateAsync(null, environmentRoot);
            await browser.EnsureCoreWebView2Async(environment);
            // Right-click menus are available only in dev mode.
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = devMode;
            browser.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Links that would open a new window are handled here and shown in the same view
                // instead.
                args.Handled = true;
                browser.CoreWebView2.Navigate(args.Uri);
            };
            browser.Source = new Uri(helpUrl, UriKind.Absolute);
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            StatusText.Text = devMode ? ex.Message : "DailyForecast help could not be opened.";
        }
    }
}
