/*
 * Shows a copy of the application settings in a dialog and lets the user edit it. The constructor
 * fills every control from the settings and paths passed in. When Save is pressed,
 * OnPrimaryButtonClick builds a clone from the control values and checks the proxy and folder
 * entries. It stores the clone in Result only if every check passes; a failed check keeps the
 * dialog open and writes the error into that field's header. The proxy fields are visible only for
 * SOCKS choices, and a separate button runs an online version check.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using UnderFTP.Data;
using Windows.System;

namespace UnderFTP.App.Views;

public sealed partial class SettingsDialog : ContentDialog
{
    private readonly AppPaths _paths;
    /// <summary>
    /// Saving starts from _settings.Clone() and then overwrites only the fields this dialog edits.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Used at save time to turn a newly typed proxy password into its stored protected form.
    /// </summary>
    private readonly ICredentialStore _vault;

    public SettingsDialog(AppSettings settings, AppPaths paths, ICredentialStore vault)
    {
        _paths = paths;
        _settings = settings;
        _vault = vault;
        InitializeComponent();
        DialogTheme.Apply(this);
        // The indexes follow the ThemeBox item order: 0 is system, 1 light, 2 dark. Any other
        // preference shows as system.
        ThemeBox.SelectedIndex = settings.Theme switch { ThemePreference.Light => 1, ThemePreference.Dark => 2, _ => 0 };
        HiddenBox.IsOn = settings.ShowHiddenFiles;
        TimeFormatBox.IsOn = settings.Use24HourClock;
        ConcurrencyBox.Value = settings.MaxConcurrentTransfers;
        OverwriteBox.IsOn = settings.ConfirmOverwrite;
        TimeoutBox.Value = settings.ConnectTimeoutSeconds;
        RetriesBox.Value = settings.MaxRetries;
        RetryDelayBox.Value = settings.RetryDelaySeconds;
        StallBox.Value = settings.StallTimeoutSeconds;
        KeepAliveBox.Value = settings.KeepAliveSeconds;
        BandwidthBox.Value = settings.BandwidthLimitKBps;
        HistoryLimitBox.Value = settings.HistoryLimit;
        VerifyBox.IsOn = settings.VerifyTransfers;
        ChecksumBox.IsOn = settings.VerifyWithChecksum;
        TempUploadsBox.IsOn = settings.UseTempUploads;
        AutoStartBox.IsOn = settings.AutoStartQueue;
        FxpBox.IsOn = settings.AllowDirectFxp;
        PlainFtpBox.IsOn = settings.WarnOnPlainFtp;
        NotifyBox.IsOn = settings.NotifyOnCompletion;
        // These indexes follow the ConflictBox item order, but saving reads the selected item's
        // Tag. The two agree only while this mapping matches the XAML order.
        ConflictBox.SelectedIndex = settings.DefaultConflictPolicy switch
        {
            ConflictPolicy.Skip => 1,
            ConflictPolicy.Overwrite => 2,
            ConflictPolicy.OverwriteIfDifferentSize => 3,
            ConflictPolicy.OverwriteIfNewer => 4,
            ConflictPolicy.Resume => 5,
            ConflictPolicy.Rename => 6,
            _ => 0
        };
        TempDirectoryBox.Text = settings.TempDirectory;
        EditorBox.Text = settings.DefaultEditor;
        LocalPathBox.Text = settings.DefaultLocalPath;
        DataFolderBox.Text = paths.DataDirectory;
        // Setting the index raises SelectionChanged, which updates the proxy panel.
        ProxyKindBox.SelectedIndex = settings.DefaultProxyKind == ProxyKind.Socks4 ? 1 :
                                      settings.DefaultProxyKind == ProxyKind.Socks5 ? 2 : 0;
        ProxyHostBox.Text = settings.ProxyHost;
        // A stored port outside 1..65535, such as 0 or 70000, is shown as 1080.
        ProxyPortBox.Value = settings.ProxyPort is > 0 and <= 65535 ? settings.ProxyPort : 1080;
        ProxyUsernameBox.Text = settings.ProxyUsername;
        // The saved password is never shown. If the box is still empty at save, the stored
        // protected password is kept.
        ProxyPasswordBox.Password = string.Empty;
        UpdateProxyVisibility();
        UpdateOnStartBox.IsOn = settings.CheckForUpdatesOnStartup;
        // Portable-mode status depends only on whether the marker file exists in the application's
        // base directory.
        var markerExists = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.marker"));
        PortableHint.Text = markerExists
            ? "Portable mode is active because portable.marker was found next to the application."
            : "Create a file named portable.marker next to UnderFTP.exe to keep data beside the application.";
    }

    /// <summary>
    /// Stays null unless a save passes every check, so the caller can tell Save from Cancel.
    /// </summary>
    public AppSettings Result { get; private set; }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var result = _settings.Clone();
        result.Theme = ThemeBox.SelectedIndex == 1 ? ThemePreference.Light : ThemeBox.SelectedIndex == 2 ? ThemePreference.Dark : ThemePreference.System;
        // Number keeps the current value when the box is empty (NaN); otherwise it rounds, so 3.6
        // becomes 4.
        result.MaxConcurrentTransfers = Number(ConcurrencyBox, result.MaxConcurrentTransfers);
        result.ShowHiddenFiles = HiddenBox.IsOn;
        result.Use24HourClock = TimeFormatBox.IsOn;
        result.ConfirmOverwrite = OverwriteBox.IsOn;
        result.ConnectTimeoutSeconds = Number(TimeoutBox, result.ConnectTimeoutSeconds);
        result.MaxRetries = Number(RetriesBox, result.MaxRetries);
        result.RetryDelaySeconds = Number(RetryDelayBox, result.RetryDelaySeconds);
        result.StallTimeoutSeconds = Number(StallBox, result.StallTimeoutSeconds);
        result.KeepAliveSeconds = Number(KeepAliveBox, result.KeepAliveSeconds);
        result.BandwidthLimitKBps = Number(BandwidthBox, result.BandwidthLimitKBps);
        result.HistoryLimit = Number(HistoryLimitBox, result.HistoryLimit);
        result.VerifyTransfers = VerifyBox.IsOn;
        result.VerifyWithChecksum = ChecksumBox.IsOn;
        result.UseTempUploads = TempUploadsBox.IsOn;
        result.AutoStartQueue = AutoStartBox.IsOn;
        result.AllowDirectFxp = FxpBox.IsOn;
        result.WarnOnPlainFtp = PlainFtpBox.IsOn;
        result.NotifyOnCompletion = NotifyBox.IsOn;
        result.DefaultConflictPolicy = SelectedPolicy();
        // Text fields are trimmed, so a path typed as "  C:\tmp " is saved as "C:\tmp".
        result.TempDirectory = TempDirectoryBox.Text.Trim();
        result.DefaultEditor = EditorBox.Text.Trim();
        result.DefaultLocalPath = LocalPathBox.Text.Trim();
        result.DefaultProxyKind = SelectedProxyKind();
        result.ProxyHost = ProxyHostBox.Text.Trim();
        // Empty gives 1080, and 1080.4 rounds to 1080. The range is checked below only when a
        // SOCKS proxy is chosen.
        result.ProxyPort = double.IsNaN(ProxyPortBox.Value) ? 1080 : (int)Math.Round(ProxyPortBox.Value);
        result.ProxyUsername = ProxyUsernameBox.Text.Trim();
        // The password is protected before validation runs. If a check fails, nothing is stored,
        // because Result is not set.
        if (!string.IsNullOrEmpty(ProxyPasswordBox.Password))
            result.ProtectedProxyPassword = _vault.Protect(ProxyPasswordBox.Password);
        result.CheckForUpdatesOnStartup = UpdateOnStartBox.IsOn;
        // Host and port are required only for SOCKS4 or SOCKS5. With no proxy, a blank host or bad
        // port is saved as is.
        if (result.DefaultProxyKind is ProxyKind.Socks4 or ProxyKind.Socks5)
        {
            if (string.IsNullOrWhiteSpace(result.ProxyHost))
            {
                // Cancelling the click keeps the dialog open so the user can correct the field
                // named in the header.
                args.Cancel = true;
                ProxyHostBox.Header = "Proxy host — enter a host name or IP address";
                return;
            }

            if (result.ProxyPort is < 1 or > 65535)
            {
                args.Cancel = true;
                ProxyPortBox.Header = "Proxy port — must be between 1 and 65535";
                return;
            }
        }
        // An empty default folder is allowed. A non-empty one must already exist and is never
        // created here.
        if (!string.IsNullOrWhiteSpace(result.DefaultLocalPath) &&
            !Directory.Exists(result.DefaultLocalPath))
        {
            args.Cancel = true;
            LocalPathBox.Header = "Default local folder — this folder does not exist";
            return;
        }
        if (!string.IsNullOrWhiteSpace(result.TempDirectory) &&
            !Directory.Exists(result.TempDirectory))
        {
            // Unlike the default folder, a missing temp folder is created on save, and only a
            // failure to create it blocks the save.
            try { Directory.CreateDirectory(result.TempDirectory); }
            catch (Exception)
            {
                args.Cancel = true;
                TempDirectoryBox.Header = "Temporary folder — this folder cannot be created";
                return;
            }
        }
        // Assigned only after every check has passed.
        Result = result;
    }

    /// <summary>
    /// Parses the selected item's Tag as an enum name, so "OverwriteIfNewer" gives that policy.
    /// With no selection or an unknown Tag, the result is Ask.
    /// </summary>
    private ConflictPolicy SelectedPolicy()
        => Enum.TryParse((ConflictBox.SelectedItem as ComboBoxItem)?.Tag as string, out ConflictPolicy policy)
            ? policy : ConflictPolicy.Ask;

    /// <summary>
    /// Same Tag parsing as SelectedPolicy. With no selection or an unknown Tag, the result is None.
    /// </summary>
    private ProxyKind SelectedProxyKind()
        => Enum.TryParse((ProxyKindBox.SelectedItem as ComboBoxItem)?.Tag as string, out ProxyKind kind)
            ? kind : ProxyKind.None;

    private void ProxyKindBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateProxyVisibility();

    private void UpdateProxyVisibility()
    {
        // Guards against a call made before the named panel has been assigned.
        if (ProxyPanel is null) return;
        ProxyPanel.Visibility = SelectedProxyKind() is ProxyKind.Socks4 or ProxyKind.Socks5
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Math.Round here rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int Number(NumberBox box, int fallback)
        => double.IsNaN(box.Value) ? fallback : (int)Math.Round(box.Value);

    private async void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var folder = await FilePickers.PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            LocalPathBox.Text = folder;
            // Restores the plain header, clearing any error text left by a failed save.
            LocalPathBox.Header = "Default local folder";
        }
    }

    private async void BrowseTemp_Click(object sender, RoutedEventArgs e)
    {
        var folder = await FilePickers.PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            TempDirectoryBox.Text = folder;
            // Restores the plain header, clearing any error text left by a failed save.
            TempDirectoryBox.Header = "Folder for relay and edit temp files";
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the check runs so it cannot start twice, and the finally
        // block re-enables it whatever the outcome.
        CheckUpdatesButton.IsEnabled = false;
        UpdateResultText.Text = "Checking…";
        try
        {
            var result = await UpdateChecker.CheckAsync(UpdateChecker.CurrentVersion);
            // Any status other than the two handled here shows the result's error text, or a
            // generic message if that text is null.
            UpdateResultText.Text = result.Status switch
            {
                UpdateCheckStatus.UpdateAvailable =>
                    $"UnderFTP {UpdateChecker.FormatVersion(result.LatestVersion)} is available; " +
                    $"you have {UpdateChecker.FormatVersion(result.CurrentVersion)}.",
                UpdateCheckStatus.UpToDate =>
                    $"UnderFTP {UpdateChecker.FormatVersion(result.CurrentVersion)} is the latest version.",
                _ => result.Error ?? "The update check failed."
            };
        }
        finally { CheckUpdatesButton.IsEnabled = true; }
    }

    /// <summary>
    /// Opens the fixed download page with the system's default handler for the URI.
    /// </summary>
    private async void OpenUpdateLink_Click(object sender, RoutedEventArgs e)
        => await Launcher.LaunchUriAsync(new Uri("https://downloads.example/underftp/"));
}
