/*
 * Wraps the site editor in a dialog whose title and buttons depend on whether a profile was passed
 * in. Either save button closes the dialog only when the editor can build a result, and it records
 * whether the caller should connect afterwards.
 */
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
        // An empty secondary text hides that button, so editing an existing site offers Save
        // alone.
        SecondaryButtonText = site is null ? "Save" : string.Empty;
        Editor.Load(site, groups);
    }

    /// <summary>
    /// Read after the dialog closes; it comes from the editor, while the out value from validation
    /// is discarded.
    /// </summary>
    internal SiteEditorResult Result => Editor.Result;

    public bool ConnectAfterSave { get; private set; }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (!Editor.TryBuildResult(out _))
        {
            // Cancelling keeps the dialog open for correction and leaves ConnectAfterSave
            // unchanged.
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
