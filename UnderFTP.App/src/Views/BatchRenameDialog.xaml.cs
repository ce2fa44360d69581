/*
 * Shows a dialog that previews a batch rename of the given file entries and exposes the chosen
 * options after the user confirms. Any change to the pattern, find and replace text, check boxes
 * or number boxes reruns UpdatePreview. UpdatePreview builds options from the controls, asks
 * BatchRename.Preview for per-row results against the sibling names, and fills the list and status
 * line. The primary button is enabled only when the preview says it can apply.
 */
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using Microsoft.UI.Xaml;

namespace UnderFTP.App.Views;

/// <summary>
/// One preview row; Status holds the row's error text, or "rename" or "unchanged" when there is no
/// error.
/// </summary>
public sealed class BatchRenameRowView
{
    public required string Original { get; init; }
    public required string Result { get; init; }
    public required string Status { get; init; }
}

public sealed partial class BatchRenameDialog : ContentDialog
{
    readonly IReadOnlyList<FileEntry> _entries;
    readonly IReadOnlyCollection<string> _siblingNames;
    public BatchRenameOptions Options { get; private set; } = new("{name}", "", "", true, true, 1, 0);

    public BatchRenameDialog(IReadOnlyList<FileEntry> entries, IReadOnlyCollection<string> siblingNames)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        // A null sibling list is treated as empty rather than rejected.
        _siblingNames = siblingNames ?? Array.Empty<string>();
        if (_entries.Count == 0)
            throw new ArgumentException("Select at least one entry.", nameof(entries));
        InitializeComponent();
        DialogTheme.Apply(this);
        PatternBox.Text = "{name}";
        CaseSensitiveBox.IsChecked = true;
        PreserveExtensionBox.IsChecked = true;
        StartNumberBox.Value = 1;
        PaddingBox.Value = 0;
        UpdatePreview();
    }

    void Option_Changed(object sender, TextChangedEventArgs e) => UpdatePreview();
    void Option_Changed(object sender, RoutedEventArgs e) => UpdatePreview();
    void Number_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args) => UpdatePreview();

    /// <summary>
    /// A cleared NumberBox reports NaN, so the start number falls back to 1 and the padding to 0,
    /// matching the constructor's defaults.
    /// </summary>
    BatchRenameOptions CurrentOptions() => new(
        PatternBox.Text,
        FindBox.Text,
        ReplaceBox.Text,
        CaseSensitiveBox.IsChecked == true,
        PreserveExtensionBox.IsChecked == true,
        double.IsNaN(StartNumberBox.Value) ? 1 : (int)StartNumberBox.Value,
        double.IsNaN(PaddingBox.Value) ? 0 : (int)PaddingBox.Value);

    void UpdatePreview()
    {
        // Change handlers can run before these controls exist, so the preview waits until both are
        // there.
        if (PreviewList is null || StatusText is null) return;
        var options = CurrentOptions();
        var preview = BatchRename.Preview(_entries.Select(entry => entry.Name).ToList(), options, _siblingNames);
        PreviewList.ItemsSource = preview.Rows.Select(row => new BatchRenameRowView
        {
            Original = row.OriginalName,
            Result = row.NewName,
            Status = row.Error ?? (row.ChangesName ? "rename" : "unchanged"),
        }).ToList();
        var errors = preview.Rows.Count(row => row.Error is not null);
        StatusText.Text = errors > 0
            ? $"{preview.ChangedCount} of {preview.Rows.Count} will be renamed; {errors} need attention."
            : $"{preview.ChangedCount} of {preview.Rows.Count} will be renamed.";
        // Options is refreshed on every preview, so it always matches what the user last saw.
        Options = options;
        IsPrimaryButtonEnabled = preview.CanApply;
    }

    void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (!IsPrimaryButtonEnabled)
        {
            // Keeps the dialog open when the preview found problems.
            args.Cancel = true; return;
        }
        Options = CurrentOptions();
    }
}
