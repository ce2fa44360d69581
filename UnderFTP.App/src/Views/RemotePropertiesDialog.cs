/*
 * Shows one server entry's name, path, type, size, modified time and reported permission string,
 * and lets the user type a new Unix mode. Each text change re-parses the box through
 * UnixPermissions.TryParse, updating the hint and enabling the primary button only for a valid
 * value that differs from the entry's mode. The primary click repeats that check and cancels the
 * close if it fails, so NewMode is set only when a changed valid mode is accepted.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.Views;

/// <summary>
/// Details page for a single server entry, with an editable Unix permission
/// value. Cancelling discards everything.
/// </summary>
public sealed partial class RemotePropertiesDialog : ContentDialog
{
    private readonly FileEntry _entry;
    /// <summary>
    /// Snapshot of the entry's mode; null when the server gave none, so any valid input then counts
    /// as a change.
    /// </summary>
    private readonly int? _currentMode;

    public RemotePropertiesDialog(FileEntry entry)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));
        _currentMode = entry.UnixMode;
        // Must run before the named controls below are assigned.
        InitializeComponent();
        DialogTheme.Apply(this);

        NameText.Text = entry.Name;
        LocationText.Text = entry.FullPath;
        TypeText.Text = entry.IsDirectory
            ? entry.IsLink ? "Folder (link)" : "Folder"
            : entry.IsLink ? "File (link)" : "File";
        SizeText.Text = entry.IsDirectory ? "—" : Format.SizeOf(entry.Size);
        ModifiedText.Text = string.IsNullOrEmpty(Format.ModifiedText(entry.Modified))
            ? "Not reported" : Format.ModifiedText(entry.Modified);
        // The raw permission string is shown when the server sent one.
        ReportedText.Text = string.IsNullOrEmpty(entry.Permissions)
            ? "Not reported by the server" : entry.Permissions;

        PermissionBox.Text = _currentMode is { } m ? UnixPermissions.Format(m) : string.Empty;
        // Sets the starting hint and button state; when the box starts with the current mode
        // formatted, the primary button starts disabled if that text parses back to the same
        // value.
        UpdateHint();
    }

    /// <summary>Chosen mode, once a new valid value has been entered.</summary>
    public int? NewMode { get; private set; }

    private void PermissionBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateHint();

    private void UpdateHint()
    {
        if (UnixPermissions.TryParse(PermissionBox.Text, out int value))
        {
            bool unchanged = _currentMode is { } current && current == value;
            PermissionHint.Text = unchanged
                ? UnixPermissions.Describe(value) + " — unchanged"
                : UnixPermissions.Describe(value);
            IsPrimaryButtonEnabled = !unchanged;
        }
        else
        {
            PermissionHint.Text = _currentMode is null
                ? "Enter 3 or 4 octal digits, for example 644 or 0755."
                : "Current mode is " + UnixPermissions.Format(_currentMode.Value)
                  + ". Enter 3 or 4 octal digits.";
            IsPrimaryButtonEnabled = false;
        }
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Rechecked at click time rather than relying on the button state; setting Cancel keeps
        // the dialog open and leaves NewMode unset.
        if (!UnixPermissions.TryParse(PermissionBox.Text, out int value)
            || (_currentMode is { } current && current == value))
        {
            args.Cancel = true;
            return;
        }
        NewMode = value;
    }
}
