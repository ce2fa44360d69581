/*
 * Builds and shows every WinUI dialog the client needs: plain messages, yes/no confirmations, a
 * one-line text prompt, SSH host key and FTPS certificate trust prompts, SSH keyboard-interactive
 * answers and per-file conflict choices. Each public dialog runs through OnUiAsync, which either
 * runs it directly on the UI thread or marshals it there and hands the result back through a task.
 * Inside that callback each dialog waits on GetRootAsync for the shell window's XamlRoot, applies
 * DialogTheme.Current, then awaits ShowAsync and maps the pressed button to a return value.
 * DetailRow, FingerprintBox and Body are shared builders that give the prompts the same
 * label/value layout.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using Microsoft.UI.Xaml.Media;
using UnderFTP.Core.Services;

namespace UnderFTP.App.Services;

/// <summary>
/// Serves both the general user-interaction contract and the SSH keyboard-interactive prompt
/// contract, so one instance can answer core-layer callbacks from any thread.
/// </summary>
public sealed class DialogService : IUserInteraction, ISshKeyboardInteractivePrompt
{
    /// <summary>
    /// One shared monospace font for the fingerprint text boxes, created once rather than per
    /// dialog.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Consolas");

    public Task ShowMessageAsync(string title, string message, string closeText = "OK")
    {
        // The callback returns true only to fit the generic OnUiAsync<T>; the Task<bool> it
        // produces is handed out as a plain Task.
        return OnUiAsync(async () =>
        {
            var dialog = new ContentDialog { Title = title, Content = Body(message), CloseButtonText = closeText, DefaultButton = ContentDialogButton.Close };
            // The XamlRoot must be set before ShowAsync, and GetRootAsync may wait up to about
            // five seconds for the window to load.
            dialog.XamlRoot = await GetRootAsync();
            dialog.RequestedTheme = DialogTheme.Current;
            var shown = dialog; dialog = null!;
            AutomationProperties.SetAutomationId(shown, "MessageDialog");
            await shown.ShowAsync();
            return true;
        });
    }

    public Task<bool> ConfirmAsync(string title, string message, string primaryText = "Continue", string closeText = "Cancel", bool destructive = false)
    {
        return OnUiAsync(async () =>
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = Body(message),
                PrimaryButtonText = primaryText,
                CloseButtonText = closeText,
                DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
            };
            dialog.XamlRoot = await GetRootAsync();
            dialog.RequestedTheme = DialogTheme.Current;
            var shown = dialog; dialog = null!;
            AutomationProperties.SetAutomationId(shown, "ConfirmDialog");
            // Any result other than Primary, including Escape or closing the dialog, counts as
            // false.
            return await shown.ShowAsync() == ContentDialogResult.Primary;
        });
    }

    public Task<string?> PromptTextAsync(string title, string label, string initialValue, string? placeholder, string primaryText = "OK")
    {
        return OnUiAsync(async () =>
        {
            // Setting SelectionStart to the text length puts the caret after the initial value
            // instead of at the start.
            var input = new TextBox { Text = initialValue, PlaceholderText = placeholder, SelectionStart = initialValue.Length };
            AutomationProperties.SetAutomationId(input, "PromptTextBox");
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["BodyTextBlockStyle"] });
            panel.Children.Add(input);
            var dialog = new ContentDialog { Title = title, Content = panel, PrimaryButtonText = primaryText, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
            dialog.XamlRoot = await GetRootAsync();
            dialog.RequestedTheme = DialogTheme.Current;
            var shown = dialog; dialog = null!;
            AutomationProperties.SetAutomationId(shown, "PromptDialog");
            // Focus is set in Opened because the text box can only take focus once the dialog is
            // in the visual tree.
            shown.Opened += (_, _) => input.Focus(FocusState.Programmatic);
            var result = await shown.ShowAsync();
            // Cancel and blank or whitespace-only input both give null; otherwise the text is
            // trimmed, so "  notes " becomes "notes".
            return result == ContentDialogResult.Primary
                ? (string.IsNullOrWhiteSpace(input.Text) ? null : input.Text.Trim())
                : null;
        });
    }

    public Task<bool> ConfirmOverwriteAsync(string target, int existingCount)
    {
        var title = "Overwrite existing files?";
        // The count picks the suffix: 1 gives "1 item", 3 gives "3 items".
        var message = $"{existingCount} item{(existingCount == 1 ? "" : "s")} already exist in {target}.\n\nOverwriting replaces the existing content and cannot be undone.";
        return ConfirmAsync(title, message, "Overwrite", "Cancel", destructive: true);
    }

    public Task<bool> ShowSshHostKeyPromptAsync(SshHostKeyInfo info)
    {
        return OnUiAsync(async () =>
        {
            // The key counts as changed only when a stored fingerprint exists and differs by
            // exact, case-sensitive comparison; with no stored value the host is treated as
            // unknown.
            var changed = !string.IsNullOrEmpty(info.StoredFingerprintSha256)
                && !string.Equals(
                    info.StoredFingerprintSha256,
                    info.FingerprintSha256,
                    StringComparison.Ordinal);
            var title = changed ? "SSH host key has changed" : "Unknown SSH host key";

            var panel = new StackPanel { Spacing = 12, MaxWidth = 560 };
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsOpen = true,
                IsClosable = false,
                Title = changed ? "A different host key was detected" : "This host has not been verified",
                Message = changed
                    ? "The key presented by the server does not match the key you trusted previously. This can indicate a rebuilt server or a man-in-the-middle attack. Only continue if you know why the key changed."
                    : "Verify the SHA-256 fingerprint with the server administrator before trusting this host. The key will be remembered for future connections.",
            });

            panel.Children.Add(DetailRow("Host", $"{info.Host}:{info.Port}"));
            panel.Children.Add(DetailRow("Key type", info.KeyType));
            // The fingerprint goes in a read-only, selectable text box so the user can copy it and
            // compare it with the administrator's value.
            panel.Children.Add(FingerprintBox("SHA-256", info.FingerprintSha256));
            // The old fingerprint is shown only in the changed case, so both values can be
            // compared side by side.
            if (changed)
            {
                panel.Children.Add(FingerprintBox(
                    "Previously trusted", info.StoredFingerprintSha256!));
            }

            var dialog = new ContentDialog
            {
                Title = title,
                Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
                PrimaryButtonText = changed ? "Replace trusted key" : "Trust and connect",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            dialog.XamlRoot = await GetRootAsync();
            dialog.RequestedTheme = DialogTheme.Current;
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        });
    }

    public Task<bool> ShowCertificatePromptAsync(FtpsCertificateInfo info)
    {
        return OnUiAsync(async () =>
        {
            // Unlike the SSH fingerprint check, thumbprints are compared case-insensitively, so
            // values that differ only in letter case count as the same certificate.
            var changed = !string.IsNullOrEmpty(info.StoredThumbprintSha256)
                && !string.Equals(
                    info.StoredThumbprintSha256,
                    info.ThumbprintSha256,
                    StringComparison.OrdinalIgnoreCase);

            var panel = new StackPanel { Spacing = 12, MaxWidth = 560 };
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsOpen = true,
                IsClosable = false,
                Title = changed ? "The server certificate has changed" : "The server certificate is not trusted",
                Message = changed
                    ? "The certificate does not match the one you trusted previously. This can indicate a server reconfiguration or an interception attack."
                    : "Windows could not validate this certificate. Verify the SHA-256 thumbprint with the server administrator before continuing.",
            });

            panel.Children.Add(DetailRow("Host", $"{info.Host}:{info.Port}"));
            panel.Children.Add(DetailRow("Subject", info.Subject));
            panel.Children.Add(DetailRow("Issuer", info.Issuer));
            // A missing expiry date shows as "unknown"; otherwise the "g" format gives the short
            // date and time in the current culture.
            panel.Children.Add(DetailRow("Expires", info.NotAfter?.ToString("g") ?? "unknown"));
            // Empty policy-error text is also shown as "unknown" rather than as a blank row.
            panel.Children.Add(DetailRow("Validation", string.IsNullOrEmpty(info.PolicyErrors) ? "unknown" : info.PolicyErrors));
            panel.Children.Add(FingerprintBox("SHA-256 thumbprint", info.ThumbprintSha256));
            if (changed)
            {
                panel.Children.Add(FingerprintBox(
                    "Previously trusted", info.StoredThumbprintSha256!));
            }

            var dialog = new ContentDialog
            {
                Title = "Untrusted FTPS certificate",
                Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
                PrimaryButtonText = changed ? "Replace trusted certificate" : "Trust and connect",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            dialog.XamlRoot = await GetRootAsync();
            dialog.RequestedTheme = DialogTheme.Current;
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        });
    }

    public Task<IReadOnlyList<string>> PromptAsync(
        SshKeyboardInteractiveChallenge challenge,
        CancellationToken cancellationToken = default)
    {
        // The explicit type argument is needed because the lambda returns a List<string>, which
        // must be typed as IReadOnlyList<string>.
        return OnUiAsync<IReadOnlyList<string>>(async () =>
        {
            var panel = new StackPanel { Spacing = 10, MaxWidth = 540 };
            var instructions = "Enter the answers the server requests. One-time codes are used only for this connection and are never saved.";
            // A non-blank server instruction is trimmed and placed above the fixed guidance text,
            // separated by a blank line.
            if (!string.IsNullOrWhiteSpace(challenge.Instruction))
            {
                instructions = $"{challenge.Instruction.Trim()}\n\n{instructions}";
            }

            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Informational,
                IsOpen = true,
                IsClosable = false,
                Title = "Keyboard-interactive authentication",
                Message = instructions,
            });

            panel.Children.Add(DetailRow("Server", $"{challenge.Host}:{challenge.Port}"));
            panel.Children.Add(DetailRow("User name", challenge.Username));

            // One reader per question, in question order, so the returned answers line up by index
            // with challenge.Questions.
            var readers = new List<Func<string>>();
            Control? firstInput = null;
            for (var index = 0; index < challenge.Questions.Count; index++)
            {
                var question = challenge.Questions[index];
                // A blank request text falls back to a numbered label; the second question (index
                // 1) becomes "Response 2".
                var prompt = string.IsNullOrWhiteSpace(question.Request)
                    ? $"Response {index + 1}"
                    : question.Request.Trim();
                panel.Children.Add(new TextBlock
                {
                    Text = prompt,
                    TextWrapping = TextWrapping.Wrap,
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                });

                // Questions marked Echo get a visible TextBox; all others get a masked
                // PasswordBox.
                if (question.Echo)
                {
                    var textBox = new TextBox { PlaceholderText = prompt, HorizontalAlignment = HorizontalAlignment.Stretch };
                    AutomationProperties.SetAutomationId(textBox, $"SshPrompt{index}");
                    AutomationProperties.SetName(textBox, prompt);
                    panel.Children.Add(textBox);
                    readers.Add(() => textBox.Text);
                    // Only the first input created gets focus when the dialog opens; later
                    // assignments are ignored by ??=.
                    firstInput ??= textBox;
                }
                else
                {
                    var passwordBox = new PasswordBox { PlaceholderText = prompt, HorizontalAlignment = HorizontalAlignment.Stretch };
                    // A suggested value is prefilled only into masked boxes and only when it is
                    // non-empty.
                    if (!string.IsNullOrEmpty(question.SuggestedValue))
                    {
                        passwordBox.Password = question.SuggestedValue;
                    }

                    AutomationProperties.SetAutomationId(passwordBox, $"SshPrompt{index}");
                    AutomationProperties.SetName(passwordBox, prompt);
                    panel.Children.Add(passwordBox);
                    readers.Add(() => passwordBox.Password);
                    firstInput ??= passwordBox;
                }
            }

            var dialog = new ContentDialog
            {
                Title = "SSH authentication",
                Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
                PrimaryButtonText = "Continue",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            dialog.XamlRoot = await GetRootAsync();
            dialog.RequestedTheme = DialogTheme.Current;
            var shown = dialog;

            // If the token is cancelled while the dialog is open, Hide closes it on the dialog's UI
            // thread, whatever thread cancels, ShowAsync returns a non-Primary result, and null is
            // returned; the registration is disposed when the callback finishes.
            using var registration = cancellationToken.Register(() => shown.DispatcherQueue.TryEnqueue(shown.Hide));
            shown.Opened += (_, _) => firstInput?.Focus(FocusState.Programmatic);
            // Readers run only after the dialog closes with Continue, so they capture whatever the
            // user typed at that moment.
            return await shown.ShowAsync() == ContentDialogResult.Primary
                ? readers.Select(read => read()).ToList()
                : null!;
        });
    }

    public Task<ConflictResolution> ResolveConflictAsync(
        ConflictRequest request,
        CancellationToken cancellationToken = default)
    {
        return OnUiAsync(async () =>
        {
            var facts = request.Facts;
            var actionBox = new ComboBox { Header = "Action", HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 340 };
            // Skip is the only policy that selects its item, so Skip is preselected no matter the
            // order in which options are added.
            void AddOption(string text, ConflictPolicy policy, bool enabled = true)
            {
                var item = new ComboBoxItem { Content = text, Tag = policy, IsEnabled = enabled };
                actionBox.Items.Add(item);
                if (policy == ConflictPolicy.Skip) actionBox.SelectedItem = item;
            }

            AddOption("Skip this file (keep the destination)", ConflictPolicy.Skip);
            AddOption("Overwrite the destination", ConflictPolicy.Overwrite);
            // Resume is still listed when the destination cannot be resumed, but its item is
            // disabled so it cannot be picked.
            AddOption("Resume the partial destination", ConflictPolicy.Resume, facts.CanResume);
            AddOption("Keep both — rename the incoming file", ConflictPolicy.Rename);
            AddOption("Overwrite only if the source is newer", ConflictPolicy.OverwriteIfNewer);
            AddOption("Overwrite only if the size differs", ConflictPolicy.OverwriteIfDifferentSize);

            // Backslashes are turned into forward slashes so the file name is taken after the last
            // separator of either kind.
            var destination = facts.DestinationPath.Replace('\\', '/');
            // The suggestion comes from ConflictRules.UniqueName, applied to the destination file
            // name with counter 1.
            var suggestedName = ConflictRules.UniqueName(Path.GetFileName(destination), 1);
            var renameBox = new TextBox { Header = "New name (used by Keep both)", Text = suggestedName, IsEnabled = false };
            // The rename box starts disabled, since Skip is preselected, and is enabled only while
            // the selected item's Tag is Rename.
            actionBox.SelectionChanged += (_, _) => renameBox.IsEnabled = actionBox.SelectedItem is ComboBoxItem { Tag: ConflictPolicy.Rename };

            var applyToAll = new CheckBox { Content = "Apply this action to all remaining conflicts" };
            AutomationProperties.SetAutomationId(applyToAll, "ConflictApplyToAll");
            AutomationProperties.SetAutomationId(actionBox, "ConflictActionBox");

            var panel = new StackPanel { Spacing = 12, MaxWidth = 580 };
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsOpen = true,
                IsClosable = false,
                Title = $"{request.DirectionText}: the destination already exists",
                Message = "Overwriting permanently replaces the destination content. Review the paths and sizes before continuing.",
            });
            panel.Children.Add(DetailRow("Source", facts.SourcePath));
            panel.Children.Add(DetailRow("Destination", facts.DestinationPath));
            panel.Children.Add(DetailRow("Source size", Format.SizeOf(facts.SourceSize)));
            panel.Children.Add(DetailRow("Destination size", Format.SizeOf(facts.DestinationSize)));
            // Modification times show only when present; ToLocalTime treats Utc and Unspecified
            // values as UTC and leaves Local values as they are.
            if (facts.SourceModified is DateTime source) panel.Children.Add(DetailRow("Source modified", source.ToLocalTime().ToString("g")));
            if (facts.DestinationModified is DateTime destinationDate) panel.Children.Add(DetailRow("Destination modified", destinationDate.ToLocalTime().ToString("g")));
            panel.Children.Add(actionBox);
            panel.Children.Add(renameBox);
            panel.Children.Add(applyToAll);

            var dialog = new ContentDialog
            {
                Title = "File conflict",
                Content = new ScrollViewer { Content = panel, MaxHeight = 540 },
                PrimaryButtonText = "Apply",
                CloseButtonText = "Skip",
                DefaultButton = ContentDialogButton.Close,
            };
            dialog.XamlRoot = await GetRootAsync();
            dialog.RequestedTheme = DialogTheme.Current;
            var shown = dialog;
            AutomationProperties.SetAutomationId(shown, "ConflictDialog");
            var result = await shown.ShowAsync();

            // Any non-Apply close returns Skip with no new path and ApplyToAll false, even if the
            // checkbox was ticked.
            if (result != ContentDialogResult.Primary)
            {
                return new ConflictResolution { Policy = ConflictPolicy.Skip };
            }

            // The Tag holds a boxed ConflictPolicy; if nothing is selected the result falls back
            // to Skip.
            var selected = (actionBox.SelectedItem as ComboBoxItem)?.Tag as ConflictPolicy? ?? ConflictPolicy.Skip;
            string? renamePath = null;
            if (selected == ConflictPolicy.Rename)
            {
                var proposed = renameBox.Text.Trim();
                // An empty or whitespace-only name under Rename leaves NewPath null; the policy is
                // still Rename.
                if (!string.IsNullOrEmpty(proposed))
                {
                    // Remote and local destinations use different path rules: RemotePath helpers
                    // with '/' for remote, System.IO.Path for local.
                    if (facts.IsRemoteDestination)
                    {
                        // A name starting with '/' is treated as an absolute remote path and
                        // normalized; otherwise it is joined to the parent directory of the
                        // destination.
                        renamePath = proposed.StartsWith('/')
                            ? RemotePath.Normalize(proposed)
                            : RemotePath.Combine(RemotePath.Parent(facts.DestinationPath), proposed);
                    }
                    else
                    {
                        // A rooted local name is used as typed; otherwise "copy.txt" with
                        // destination C:\data\report.txt becomes C:\data\copy.txt, and a null
                        // directory falls back to an empty string.
                        renamePath = Path.IsPathRooted(proposed)
                            ? proposed
                            : Path.Combine(Path.GetDirectoryName(facts.DestinationPath) ?? string.Empty, proposed);
                    }
                }
            }

            return new ConflictResolution
            {
                Policy = selected,
                NewPath = renamePath,
                ApplyToAll = applyToAll.IsChecked == true,
            };
        });
    }

    private static TextBlock Body(string message)
    {
        // The 560-pixel width cap makes long messages wrap instead of stretching the dialog.
        return new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
    }

    private static Grid DetailRow(string label, string value)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        // The label column is fixed at 120 pixels and the value column takes the rest, so labels
        // line up across rows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var labelBlock = new TextBlock
        {
            Text = label,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        };
        // Values wrap and are selectable, so long paths stay fully visible and can be copied.
        var valueBlock = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Grid.SetColumn(valueBlock, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);
        return grid;
    }

    private static StackPanel FingerprintBox(string label, string value)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        });
        panel.Children.Add(new TextBox
        {
            Text = value,
            IsReadOnly = true,
            FontFamily = MonoFont,
            TextWrapping = TextWrapping.Wrap,
        });
        return panel;
    }

    /// <summary>
    /// Dialogs must attach to a visible XamlRoot. The window can exist a moment before
    /// its content is loaded, so wait rather than racing the window lifecycle.
    /// </summary>
    private static async Task<XamlRoot> GetRootAsync()
    {
        // 100 attempts with a 50 ms delay each gives about five seconds of waiting before giving
        // up.
        const int attempts = 100;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // Window, content and XamlRoot are checked on each attempt, because any of them may
            // still be null while the shell is starting.
            if (App.Shell?.Content?.XamlRoot is { } root)
            {
                return root;
            }

            await Task.Delay(50);
        }

        throw new InvalidOperationException("The application window is not ready to show a dialog.");
    }

    private static Task<T> OnUiAsync<T>(Func<Task<T>> action)
    {
        // The shell window's dispatcher comes first; the current thread's queue is used only when
        // no shell exists yet.
        var queue = App.Shell?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        if (queue is null)
        {
            throw new InvalidOperationException("No UI dispatcher is available.");
        }

        // On the UI thread the action runs directly, so its task is returned without another
        // dispatch.
        if (queue.HasThreadAccess)
        {
            return action();
        }

        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the UI thread when the result is set.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(async () =>
        {
            // Exceptions thrown by the dialog code, such as the GetRootAsync timeout, are passed
            // through the returned task instead of being lost on the dispatcher.
            try { completion.TrySetResult(await action()); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }))
        {
            // If the queue refuses the work item, the caller gets a faulted task instead of
            // waiting forever.
            completion.TrySetException(new InvalidOperationException("Could not dispatch a dialog to the UI thread."));
        }

        return completion.Task;
    }
}
