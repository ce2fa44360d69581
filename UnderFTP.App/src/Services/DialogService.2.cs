/*
 * Shows modal WinUI ContentDialogs for the IUserInteraction contract: messages, confirmations,
 * text prompts, overwrite warnings, SSH host-key and FTPS certificate trust decisions, and
 * per-file transfer conflict choices. Each public method builds its dialog inside OnUiAsync, which
 * runs the builder directly on the UI thread or enqueues it on the shell's dispatcher and passes
 * the result back through a TaskCompletionSource. Every dialog gets its XamlRoot from
 * GetRootAsync, which polls the shell window for about five seconds before giving up. DetailRow
 * and FingerprintBox build the label/value rows used by the trust and conflict dialogs. Cancel or
 * dismissal reaches callers as false, null or a Skip resolution.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.Services;

/// <summary>
/// Holds no per-call state; each call creates new controls, and the only static field is the shared
/// monospace font.
/// </summary>
public sealed class DialogService : IUserInteraction
{
    /// <summary>
    /// Returns true only to satisfy the generic OnUiAsync; callers see a plain Task that completes
    /// when the dialog closes.
    /// </summary>
    public Task ShowMessageAsync(string title, string message, string closeText = "OK") =>
        OnUiAsync(async () =>
        {
            // XamlRoot is awaited inside the initializer because WinUI 3 will not show a
            // ContentDialog that has no XamlRoot.
            var dialog = new ContentDialog
            {
                Title = title,
                Content = Body(message),
                CloseButtonText = closeText,
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = await GetRootAsync(),
                RequestedTheme = Helpers.DialogTheme.Current
            };
            // The automation id lets UI automation locate this dialog among the others.
            AutomationProperties.SetAutomationId(dialog, "MessageDialog");
            await dialog.ShowAsync();
            return true;
        });

    /// <summary>
    /// With destructive set, Close becomes the default button, so pressing Enter cancels instead of
    /// confirming; only the primary button yields true.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string primaryText = "Continue", string closeText = "Cancel", bool destructive = false) =>
        OnUiAsync(async () =>
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = Body(message),
                PrimaryButtonText = primaryText,
                CloseButtonText = closeText,
                DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
                XamlRoot = await GetRootAsync(),
                RequestedTheme = Helpers.DialogTheme.Current
            };
            AutomationProperties.SetAutomationId(dialog, "ConfirmDialog");
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        });

    /// <summary>
    /// Returns the trimmed text, or null on cancel or blank input; for example "  docs  " gives
    /// "docs" and "   " gives null.
    /// </summary>
    public Task<string?> PromptTextAsync(string title, string label, string initialValue, string placeholder, string primaryText = "OK") =>
        OnUiAsync(async () =>
        {
            var input = new TextBox
            {
                Text = initialValue,
                PlaceholderText = placeholder,
                SelectionStart = initialValue.Length
            };
            AutomationProperties.SetAutomationId(input, "PromptTextBox");

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["BodyTextBlockStyle"] });
            panel.Children.Add(input);

            var dialog = new ContentDialog
            {
                Title = title,
                Content = panel,
                PrimaryButtonText = primaryText,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = await GetRootAsync(),
                RequestedTheme = Helpers.DialogTheme.Current
            };
            AutomationProperties.SetAutomationId(dialog, "PromptDialog");
            // Focus is requested on Opened because the TextBox cannot take focus until the dialog
            // has placed it in the visual tree.
            dialog.Opened += (_, _) => input.Focus(FocusState.Programmatic);
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text)
                ? input.Text.Trim()
                : null;
        });

    /// <summary>
    /// Does no dispatching of its own; ConfirmAsync handles the UI thread, and destructive makes
    /// Cancel the default.
    /// </summary>
    public Task<bool> ConfirmOverwriteAsync(string target, int existingCount)
    {
        var title = "Overwrite existing files?";
        // Plural suffix: a count of 1 gives "1 item already exist", and 3 gives "3 items already
        // exist".
        var message = $"{existingCount} item{(existingCount == 1 ? "" : "s")} already exist in {target}.\n\n" +
                      "Overwriting replaces the existing content and cannot be undone.";
        return ConfirmAsync(title, message, "Overwrite", "Cancel", destructive: true);
    }

    public Task<bool> ShowSshHostKeyPromptAsync(SshHostKeyInfo info) =>
        OnUiAsync(async () =>
        {
            // A key counts as changed only when a stored fingerprint exists and differs, compared
            // case-sensitively; a host with no stored fingerprint is treated as unknown rather
            // than changed.
            var changed = !string.IsNullOrEmpty(info.StoredFingerprintSha256) &&
                          !string.Equals(info.StoredFingerprintSha256, info.FingerprintSha256, StringComparison.Ordinal);
            var title = changed ? "SSH host key has changed" : "Unknown SSH host key";
            var panel = new StackPanel
            {
                Spacing = 12,
                MaxWidth = 560
            };
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsOpen = true,
                IsClosable = false,
                Title = changed ? "A different host key was detected" : "This host has not been verified",
                Message = changed
                    ? "The key presented by the server does not match the key you trusted previously. This can indicate a rebuilt server or a man-in-the-middle attack. Only continue if you know why the key changed."
                    : "Verify the SHA-256 fingerprint with the server administrator before trusting this host. The key will be remembered for future connections."
            });
            panel.Children.Add(DetailRow("Host", $"{info.Host}:{info.Port}"));
            panel.Children.Add(DetailRow("Key type", info.KeyType));
            panel.Children.Add(FingerprintBox("SHA-256", info.FingerprintSha256));
            // The null-forgiving operator is backed by the IsNullOrEmpty check, because changed is
            // true only when a stored fingerprint is present.
            if (changed)
                panel.Children.Add(FingerprintBox("Previously trusted", info.StoredFingerprintSha256!));

            var dialog = new ContentDialog
            {
                Title = title,
                Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
                PrimaryButtonText = changed ? "Replace trusted key" : "Trust and connect",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = await GetRootAsync(),
                RequestedTheme = Helpers.DialogTheme.Current
            };
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        });

    public Task<bool> ShowCertificatePromptAsync(FtpsCertificateInfo info) =>
        OnUiAsync(async () =>
        {
            // Unlike the SSH check, this comparison ignores case, so the same hex thumbprint in
            // upper or lower case is not reported as changed.
            var changed = !string.IsNullOrEmpty(info.StoredThumbprintSha256) &&
                          !string.Equals(info.StoredThumbprintSha256, info.ThumbprintSha256, StringComparison.OrdinalIgnoreCase);

            var panel = new StackPanel
            {
                Spacing = 12,
                MaxWidth = 560
            };
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsOpen = true,
                IsClosable = false,
                Title = changed
                    ? "The server certificate has changed"
                    : "The server certificate is not trusted",
                Message = changed
                    ? "The certificate does not match the one you trusted previously. This can indicate a server reconfiguration or an interception attack."
                    : "Windows could not validate this certificate. Verify the SHA-256 thumbprint with the server administrator before continuing."
            });
            panel.Children.Add(DetailRow("Host", $"{info.Host}:{info.Port}"));
            panel.Children.Add(DetailRow("Subject", info.Subject));
            panel.Children.Add(DetailRow("Issuer", info.Issuer));
            // A missing NotAfter shows "unknown"; "g" formats a short date and time in the current
            // culture.
            panel.Children.Add(DetailRow("Expires", info.NotAfter?.ToString("g") ?? "unknown"));
            // An empty or null PolicyErrors string also shows "unknown".
            panel.Children.Add(DetailRow("Validation", string.IsNullOrEmpty(info.PolicyErrors) ? "unknown" : info.PolicyErrors));
            panel.Children.Add(FingerprintBox("SHA-256 thumbprint", info.ThumbprintSha256));
            if (changed)
                panel.Children.Add(FingerprintBox("Previously trusted", info.StoredThumbprintSha256!));

            var dialog = new ContentDialog
            {
                Title = "Untrusted FTPS certificate",
                Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
                PrimaryButtonText = changed ? "Replace trusted certificate" : "Trust and connect",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = await GetRootAsync(),
                RequestedTheme = Helpers.DialogTheme.Current
            };

            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        });

    /// <summary>
    /// Any outcome other than Apply maps to Skip. When Rename is chosen, NewPath is resolved
    /// against the destination's own directory or remote parent.
    /// </summary>
    public Task<ConflictResolution> ResolveConflictAsync(ConflictRequest request, CancellationToken cancellationToken = default) =>
        OnUiAsync(async () =>
        {
            var facts = request.Facts;
            var actionBox = new ComboBox { Header = "Action", HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 340 };
            // Each item's Tag carries its ConflictPolicy. Adding the Skip item also selects it, so
            // Skip is preselected; Resume is disabled when the facts say the destination cannot be
            // resumed.
            void AddAction(string text, ConflictPolicy policy, bool enabled = true)
            {
                var item = new ComboBoxItem { Content = text, Tag = policy, IsEnabled = enabled };
                actionBox.Items.Add(item);
                if (policy == ConflictPolicy.Skip) actionBox.SelectedItem = item;
            }
            AddAction("Skip this file (keep the destination)", ConflictPolicy.Skip);
            AddAction("Overwrite the destination", ConflictPolicy.Overwrite);
            AddAction("Resume the partial destination", ConflictPolicy.Resume, facts.CanResume);
            AddAction("Keep both — rename the incoming file", ConflictPolicy.Rename);
            AddAction("Overwrite only if the source is newer", ConflictPolicy.UpdateIfNewer);
            AddAction("Overwrite only if the size differs", ConflictPolicy.UpdateIfSizeDiffers);

            // The suggested name comes from ConflictRules.UniqueName with counter 1, applied to
            // the last path segment after backslashes become slashes. The box starts disabled
            // because Skip is preselected.
            var renameBox = new TextBox
            {
                Header = "New name (used by Keep both)",
                Text = ConflictRules.UniqueName(Path.GetFileName(facts.DestinationPath.Replace('\\', '/')), 1),
                IsEnabled = false
            };
            // The rename box is editable only while the selected item's tag is Rename.
            actionBox.SelectionChanged += (_, _) =>
            {
                renameBox.IsEnabled = (actionBox.SelectedItem as ComboBoxItem)?.Tag is ConflictPolicy policy &&
                                      policy == ConflictPolicy.Rename;
            };
            var applyAll = new CheckBox { Content = "Apply this action to all remaining conflicts" };
            var panel = new StackPanel { Spacing = 12, MaxWidth = 580 };
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsOpen = true,
                IsClosable = false,
                Title = request.DirectionText + ": the destination already exists",
                Message = "Overwriting permanently replaces the destination content. Review the paths and sizes before continuing."
            });
            panel.Children.Add(DetailRow("Source", facts.SourcePath));
            panel.Children.Add(DetailRow("Destination", facts.DestinationPath));
            panel.Children.Add(DetailRow("Source size", Helpers.Format.SizeOf(facts.SourceSize)));
            panel.Children.Add(DetailRow("Destination size", Helpers.Format.SizeOf(facts.DestinationSize)));
            // Timestamp rows appear only when a value exists and are shown in local time.
            if (facts.SourceModified is { } sm) panel.Children.Add(DetailRow("Source modified", sm.ToLocalTime().ToString("g")));
            if (facts.DestinationModified is { } dm) panel.Children.Add(DetailRow("Destination modified", dm.ToLocalTime().ToString("g")));
            panel.Children.Add(actionBox);
            panel.Children.Add(renameBox);
            panel.Children.Add(applyAll);

            var dialog = new ContentDialog
            {
                Title = "File conflict",
                Content = new ScrollViewer { Content = panel, MaxHeight = 540 },
                PrimaryButtonText = "Apply",
                CloseButtonText = "Skip",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = await GetRootAsync(),
                RequestedTheme = Helpers.DialogTheme.Current
            };
            var result = await dialog.ShowAsync();
            // Cancel, Escape or the Skip button returns a plain Skip with ApplyToAll false, even
            // if the checkbox was ticked.
            if (result != ContentDialogResult.Primary)
                return new ConflictResolution { Policy = ConflictPolicy.Skip };

            // Falls back to Skip if no item is selected or its Tag is not a ConflictPolicy.
            var policyValue = (actionBox.SelectedItem as ComboBoxItem)?.Tag;
            var policy = policyValue is ConflictPolicy selectedPolicy
                ? selectedPolicy
                : ConflictPolicy.Skip;
            string? newPath = null;
            // NewPath is set only for Rename with a non-blank name; a blank name leaves it null
            // for the caller to handle.
            if (policy == ConflictPolicy.Rename)
            {
                var requested = renameBox.Text.Trim();
                if (!string.IsNullOrEmpty(requested))
                {
                    // On a remote destination, a name starting with '/' is treated as absolute and
                    // normalized; otherwise it is combined with the directory RemotePath.Parent
                    // returns for the destination, so the renamed file sits beside it.
                    if (facts.IsRemoteDestination)
                    {
                        newPath = requested.StartsWith('/')
                            ? RemotePath.Normalize(requested)
                            : RemotePath.Combine(RemotePath.Parent(facts.DestinationPath), requested);
                    }
                    else
                    {
                        // For a local destination, a rooted path is used as entered. A relative
                        // name joins the destination's directory; if GetDirectoryName returns
                        // null, Path.Combine with an empty string returns the bare name.
                        newPath = Path.IsPathRooted(requested)
                            ? requested
                            : Path.Combine(Path.GetDirectoryName(facts.DestinationPath) ?? string.Empty, requested);
                    }
                }
            }

            return new ConflictResolution
            {
                Policy = policy,
                NewPath = newPath,
                ApplyToAll = applyAll.IsChecked == true
            };
        });

    /// <summary>
    /// Wrapping plus the 560 width cap keeps long messages from stretching the dialog sideways.
    /// </summary>
    private static TextBlock Body(string message) => new()
    {
        Text = message,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 560
    };

    /// <summary>
    /// A monospace font keeps fingerprint and thumbprint characters evenly spaced for side-by-side
    /// comparison.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.FontFamily MonoFont = new("Consolas");

    /// <summary>
    /// Builds a two-column row with a fixed 120-pixel caption column and a star-sized value column.
    /// The value wraps and is selectable so users can copy it.
    /// </summary>
    private static Grid DetailRow(string label, string value)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var labelText = new TextBlock
        {
            Text = label,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        var valueText = new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };
        // Only the value needs a column set; the label stays in the default column 0.
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(valueText);
        return grid;
    }

    /// <summary>
    /// Uses a read-only TextBox rather than a TextBlock so long hashes wrap and can be selected and
    /// copied as one value.
    /// </summary>
    private static StackPanel FingerprintBox(string label, string value)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });
        panel.Children.Add(new TextBox
        {
            Text = value,
            IsReadOnly = true,
            FontFamily = MonoFont,
            TextWrapping = TextWrapping.Wrap
        });
        return panel;
    }

    /// <summary>
    /// Polls up to 100 times with 50 ms delays, about five seconds, so dialogs requested before the
    /// shell content loads still find a root; after that it throws.
    /// </summary>
    private static async Task<XamlRoot> GetRootAsync()
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var root = App.Shell?.Content?.XamlRoot;
            if (root is not null)
                return root;
            await Task.Delay(50);
        }

        throw new InvalidOperationException("The application window is not ready to show a dialog.");
    }

    private static Task<T> OnUiAsync<T>(Func<Task<T>> action)
    {
        // Prefers the shell window's queue and falls back to the calling thread's queue, which is
        // null on a thread without a dispatcher.
        var queue = App.Shell?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        if (queue is null)
            throw new InvalidOperationException("No UI dispatcher is available.");
        // Already on the UI thread, the builder runs directly, and its task carries both the
        // result and any exception.
        if (queue.HasThreadAccess)
            return action();

        // RunContinuationsAsynchronously stops the caller's continuation from running inline
        // inside TrySetResult on the UI thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The dispatcher handler returns void, so the async lambda must catch everything itself
        // and move it into the completion; otherwise an exception would escape the dispatcher
        // instead of faulting the returned task.
        if (!queue.TryEnqueue(async () =>
        {
            try { completion.TrySetResult(await action()); }
            catch (Exception ex) { completion.TrySetException(ex); }
        }))
        {
            // TryEnqueue returns false when the queue refuses work, for example while shutting
            // down; the caller then gets a faulted task instead of waiting forever.
            completion.TrySetException(new InvalidOperationException("Could not dispatch a dialog to the UI thread."));
        }

        return completion.Task;
    }
}
