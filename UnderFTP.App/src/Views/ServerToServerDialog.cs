/*
 * Lets the user pick a saved source site and a saved destination site, each with a remote path,
 * and returns the choice as a ServerToServerRequest. The constructor fills both combo boxes from
 * the same name-sorted list, tagging each item with the site's Id. It then chooses default
 * selections and seeds empty path boxes from each site's initial remote path. The primary button
 * resolves both selections back to profiles and sets Result, which stays null unless that button
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;

namespace UnderFTP.App.Views;

/// <summary>
/// Carries the chosen pair of sites and their paths out of the dialog; each path starts as "/"
/// until it is set.
/// </summary>
public sealed class ServerToServerRequest
{
    public SiteProfile Source { get; set; } = new();
    public string SourcePath { get; set; } = "/";
    public SiteProfile Destination { get; set; } = new();
    public string DestinationPath { get; set; } = "/";
}

public sealed partial class ServerToServerDialog : ContentDialog
{
    private readonly IReadOnlyList<SiteProfile> _sites;

    public ServerToServerDialog(IReadOnlyList<SiteProfile> sites, SiteProfile? sourcePreset = null)
    {
        _sites = sites;
        InitializeComponent();
        DialogTheme.Apply(this);
        foreach (var p in sites.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // The Tag holds the site Id, which SelectedSite uses to find the profile again; the
            // display text is never parsed.
            SourceSiteBox.Items.Add(new ComboBoxItem { Content = $"{p.Name} — {p.DisplayTarget}", Tag = p.Id });
            DestinationSiteBox.Items.Add(new ComboBoxItem { Content = $"{p.Name} — {p.DisplayTarget}", Tag = p.Id });
        }
        // With two or more sites the sides default to the first and second sorted entries, with
        // one site both sides share it, and with none nothing is selected.
        if (sites.Count >= 2)
        {
            SourceSiteBox.SelectedIndex = 0;
            DestinationSiteBox.SelectedIndex = 1;
        }
        else if (sites.Count == 1)
        {
            SourceSiteBox.SelectedIndex = 0;
            DestinationSiteBox.SelectedIndex = 0;
        }
        if (sourcePreset is not null)
        {
            // The index has to come from the same case-insensitive name ordering used to fill the
            // boxes, because combo indices follow that order; with sorted A, B, C and preset C the
            // index is 2.
            var index = sites.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList().FindIndex(s => s.Id == sourcePreset.Id);
            if (index >= 0)
            {
                SourceSiteBox.SelectedIndex = index;
                // If the preset lands on the destination's current entry, the destination moves to
                // the next site and wraps around; with two sites and a preset at index 1, the
                // destination becomes 0.
                if (sites.Count > 1 && DestinationSiteBox.SelectedIndex == index)
                    DestinationSiteBox.SelectedIndex = (index + 1) % sites.Count;
            }
        }
        // The handlers are attached after the default selections are set, so this call seeds the
        // paths for those first choices.
        UpdatePaths();
        SourceSiteBox.SelectionChanged += (_, _) => UpdatePaths();
        DestinationSiteBox.SelectionChanged += (_, _) => UpdatePaths();
        IsPrimaryButtonEnabled = sites.Count > 0;
        if (sites.Count < 2)
        {
            ErrorBar.IsOpen = true;
            ErrorBar.Title = "At least two saved sites are recommended";
            ErrorBar.Message = sites.Count == 0
                ? "Save a site in the Site Manager before opening a server-to-server workspace."
                : "You can connect the same saved site twice, but most transfers need a second server.";
        }
    }

    public ServerToServerRequest? Result { get; private set; }

    private void UpdatePaths()
    {
        var source = SelectedSite(SourceSiteBox);
        var destination = SelectedSite(DestinationSiteBox);
        // Only an empty box is filled, so a path the user typed is kept when the selected site
        // changes.
        if (source is not null && string.IsNullOrWhiteSpace(SourcePathBox.Text))
            SourcePathBox.Text = string.IsNullOrWhiteSpace(source.InitialRemotePath) ? "/" : source.InitialRemotePath;
        if (destination is not null && string.IsNullOrWhiteSpace(DestinationPathBox.Text))
            DestinationPathBox.Text = string.IsNullOrWhiteSpace(destination.InitialRemotePath) ? "/" : destination.InitialRemotePath;
    }

    /// <summary>
    /// Changing the indices fires UpdatePaths, but it leaves non-empty boxes alone, and the path
    /// texts are exchanged right after.
    /// </summary>
    private void Swap_Click(object sender, RoutedEventArgs e)
    {
        var destinationIndex = DestinationSiteBox.SelectedIndex;
        var oldIndex = SourceSiteBox.SelectedIndex;
        SourceSiteBox.SelectedIndex = destinationIndex;
        DestinationSiteBox.SelectedIndex = oldIndex;
        var oldPath = SourcePathBox.Text;
        SourcePathBox.Text = DestinationPathBox.Text;
        DestinationPathBox.Text = oldPath;
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var source = SelectedSite(SourceSiteBox);
        var dest = SelectedSite(DestinationSiteBox);
        if (source is null || dest is null)
        {
            // Cancelling keeps the dialog open so the user can correct the selection.
            args.Cancel = true;
            ErrorBar.IsOpen = true;
            ErrorBar.Title = "Choose a source and a destination";
            ErrorBar.Message = "Both sides need a saved site before the workspace can open.";
            return;
        }
        Result = new ServerToServerRequest
        {
            Source = source,
            SourcePath = NormalizePath(SourcePathBox.Text, source.InitialRemotePath),
            Destination = dest,
            DestinationPath = NormalizePath(DestinationPathBox.Text, dest.InitialRemotePath),
        };
    }

    private SiteProfile? SelectedSite(ComboBox box)
    {
        // Returns null when nothing is selected, when the Tag is not a Guid, or when no site in
        // _sites has that Id.
        if (box.SelectedItem is ComboBoxItem { Tag: Guid id }) return _sites.FirstOrDefault(s => s.Id == id);
        return null;
    }

    /// <summary>
    /// A blank path falls back to the site's initial path and then to "/"; whichever value is
    /// chosen is trimmed, so " /pub " becomes "/pub".
    /// </summary>
    private static string NormalizePath(string path, string fallback)
        => (string.IsNullOrWhiteSpace(path) ? (string.IsNullOrWhiteSpace(fallback) ? "/" : fallback) : path).Trim();
}
