/*
 * Edits a copy of the application settings in a modal dialog. The constructor copies each
 * AppSettings value into its control. The primary-button handler reads the controls back into a
 * clone, checks the two folder paths, and only then publishes the clone through Result. A failed
 * check cancels the close and writes the problem into that box's header. The browse handlers fill
 * the path boxes from a folder picker and restore those headers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.Core.Models;
using UnderFTP.Data;

namespace UnderFTP.App.Views;

public sealed partial class SettingsDialog : ContentDialog
{
    private readonly AppPaths _paths;
    /// <summary>
    /// This dialog never writes to this object; the save handler clones it and changes only the
    /// clone.
    /// </summary>
    private readonly AppSettings _settings;

    public SettingsDialog(AppSettings settings, AppPaths paths)
    {
        _paths = paths;
        _settings = settings;
        // Must run before any control below is used, because it creates the named controls.
        InitializeComponent();
        Helpers.DialogTheme.Apply(this);
        // The index order must match ThemeBox's items: 0 is system, 1 light, 2 dark. Any other
        // value falls to 0, the same mapping the save handler reads back.
        ThemeBox.SelectedIndex = settings.Theme switch
        {
            ThemePreference.Light => 1,
            ThemePreference.Dark => 2,
            _ => 0
        };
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
        // The box is selected by index here but read back on save through each item's Tag, so item
        // order and tags must agree; for example, Skip selects index 2, and that item's Tag has to
        // be the Skip name.
        ConflictBox.SelectedIndex = settings.DefaultConflictPolicy switch
        {
            ConflictPolicy.Overwrite => 1,
            ConflictPolicy.Skip => 2,
            ConflictPolicy.Rename => 3,
            ConflictPolicy.Resume => 4,
            ConflictPolicy.NewerOnly => 5,
            ConflictPolicy.SizeMismatch => 6,
            _ => 0
        };
        TempDirectoryBox.Text = settings.TempDirectory;
        EditorBox.Text = settings.DefaultEditor;
        LocalPathBox.Text = settings.DefaultLocalPath;
        DataFolderBox.Text = paths.DataDirectory;
        // Only changes the hint text; the marker is looked up in the application's base directory.
        var portable = System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "portable.marker"));
        PortableHint.Text = portable ? "Portable mode is active because portable.marker was found next to the application." : "Create a file named portable.marker next to UnderFTP.exe to keep data beside the application.";
    }

    /// <summary>
    /// Set only when a primary click passes both folder checks; any other way of closing leaves it
    /// unassigned.
    /// </summary>
    public AppSettings Result { get; private set; }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Starting from a clone means settings this dialog has no control for keep their current
        // values.
        var merged = _settings.Clone();
        merged.Theme = ThemeBox.SelectedIndex switch { 1 => ThemePreference.Light, 2 => ThemePreference.Dark, _ => ThemePreference.System };
        merged.MaxConcurrentTransfers = Number(ConcurrencyBox, merged.MaxConcurrentTransfers);
        merged.ShowHiddenFiles = HiddenBox.IsOn;
        merged.Use24HourClock = TimeFormatBox.IsOn;
        merged.ConfirmOverwrite = OverwriteBox.IsOn;
        merged.ConnectTimeoutSeconds = Number(TimeoutBox, merged.ConnectTimeoutSeconds);
        merged.MaxRetries = Number(RetriesBox, merged.MaxRetries);
        merged.RetryDelaySeconds = Number(RetryDelayBox, merged.RetryDelaySeconds);
        merged.StallTimeoutSeconds = Number(StallBox, merged.StallTimeoutSeconds);
        merged.KeepAliveSeconds = Number(KeepAliveBox, merged.KeepAliveSeconds);
        merged.BandwidthLimitKBps = Number(BandwidthBox, merged.BandwidthLimitKBps);
        merged.HistoryLimit = Number(HistoryLimitBox, merged.HistoryLimit);
        merged.VerifyTransfers = VerifyBox.IsOn;
        merged.VerifyWithChecksum = ChecksumBox.IsOn;
        merged.UseTempUploads = TempUploadsBox.IsOn;
        merged.AutoStartQueue = AutoStartBox.IsOn;
        merged.AllowDirectFxp = FxpBox.IsOn;
        merged.WarnOnPlainFtp = PlainFtpBox.IsOn;
        merged.NotifyOnCompletion = NotifyBox.IsOn;
        merged.DefaultConflictPolicy = SelectedPolicy();
        // Trimmed so stray spaces are not stored and whitespace-only input becomes empty, which
        // the checks below treat as unset.
        merged.TempDirectory = TempDirectoryBox.Text.Trim();
        merged.DefaultEditor = EditorBox.Text.Trim();
        merged.DefaultLocalPath = LocalPathBox.Text.Trim();
        // Checked first. A missing default folder keeps the dialog open and is never created,
        // unlike the temp folder below.
        if (!string.IsNullOrWhiteSpace(merged.DefaultLocalPath) && !System.IO.Directory.Exists(merged.DefaultLocalPath))
        {
            args.Cancel = true;
            LocalPathBox.Header = "Default local folder — this folder does not exist";
            return;
        }
        if (!string.IsNullOrWhiteSpace(merged.TempDirectory) && !System.IO.Directory.Exists(merged.TempDirectory))
        {
            // A missing temp folder is created on the spot. Any exception cancels the close
            // instead of escaping the handler.
            try { System.IO.Directory.CreateDirectory(merged.TempDirectory); }
            catch (Exception) { args.Cancel = true; TempDirectoryBox.Header = "Temporary folder — this folder cannot be created"; return; }
        }
        Result = merged;
    }

    private ConflictPolicy SelectedPolicy()
    {
        // A missing selection, or a Tag that is not a ConflictPolicy name, gives default, the
        // enum's zero value.
        return Enum.TryParse((ConflictBox.SelectedItem as ComboBoxItem)?.Tag as string, out ConflictPolicy policy)
            ? policy
            : default;
    }

    private static int Number(NumberBox box, int fallback)
    {
        // An emptied NumberBox reports NaN, so the previous value is kept instead of zero.
        // Otherwise the value is rounded half to even, e.g. 2.5 becomes 2 and 3.5 becomes 4, then
        // cast.
        return double.IsNaN(box.Value) ? fallback : (int)Math.Round(box.Value);
    }

    private async void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var folder = await Helpers.FilePickers.PickFolderAsync();
        // A cancelled pick returns nothing, so the box and its header stay as they were.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            LocalPathBox.Text = folder;
            // Resetting the header clears any error text the save handler wrote there.
            LocalPathBox.Header = "Default local folder";
        }
    }

    private async void BrowseTemp_Click(object sender, RoutedEventArgs e)
    {
        var folder = await Helpers.FilePickers.PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            TempDirectoryBox.Text = folder;
            // Restores the header in case the save handler replaced it with an error.
            TempDirectoryBox.Header = "Folder for relay and edit temp files";
        }
    }
}
