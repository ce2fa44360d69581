/*
 * Hosts the site editor control in a dialog whose title and buttons depend on whether a profile is
 * passed in. Both button handlers ask the editor to validate and cancel the close on failure. On
 * success they only record which button was used in ConnectAfterSave, and callers read the data
 * through Result.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;

namespace UnderFTP.App.Views;

public sealed partial class SiteDialog : ContentDialog
{
    public SiteDialog(SiteProfile? site, IReadOnlyList<string> groups)
    {
        InitializeComponent();
        DialogTheme.Apply(this);
        Title = site is null ? "New site" : "Edit site";
        PrimaryButtonText = site is null ? "Save and connect" : "Save";
        // An empty string hides the secondary button, so editing a site offers a single Save.
        SecondaryButtonText = site is null ? "Save" : string.Empty;
        Editor.Load(site, groups);
    }

    /// <summary>
    /// Reads the editor's own result; the handlers discard TryBuildResult's out value.
    /// </summary>
    public SiteEditorResult Result => Editor.Result;
    public bool ConnectAfterSave { get; private set; }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (!Editor.TryBuildResult(out _))
        {
            args.Cancel = true;
            return;
        }
        ConnectAfterSave = true;
    }

    private void OnSecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (!Editor.TryBuildResult(out _))
        {
            args.Cancel = true;
            return;
        }
        ConnectAfterSave = false;
    }
}

public sealed class SiteEditorResult
{
    public SiteProfile Site { get; init; } = new();
    public string? Password { get; init; }
    public string? Passphrase { get; init; }
}
