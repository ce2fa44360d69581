using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Services;
using Windows.System;

namespace UnderFTP.App.Views;

/// <summary>
/// Searches folders under a remote path and lets the user pick one of the results.
///
/// The caller supplies the search as a delegate. The dialog owns only the interaction: it
/// runs the search, can be cancelled while running, and lets the user choose a result.
/// </summary>
public sealed partial class SearchDialog : ContentDialog
{
    private readonly Func<RemoteSearchOptions, IProgress<RemoteSearchProgress>, CancellationToken, Task<RemoteSearchOutcome>> _search;
    private CancellationTokenSource? _cancellation;
    private bool _closed;

    /// <param name="root">
    /// The folder the search starts from. It is shown, and still editable, in the dialog.
    /// </param>
    /// <param name="search">
    /// Runs one search: the options built from the dialog's controls, a progress sink, and a
    /// cancellation token.
    /// </param>
    public SearchDialog(string root, Func<RemoteSearchOptions, IProgress<RemoteSearchProgress>, CancellationToken, Task<RemoteSearchOutcome>> search)
    {
        _search = search;
        InitializeComponent();
        DialogTheme.Apply(this);

        // An empty or blank root falls back to "/", so the path box always starts with a usable
        // folder.
        Root = string.IsNullOrWhiteSpace(root) ? "/" : root;
        PathBox.Text = Root;

        Opened += async (_, _) => await SearchAsync();
        Closed += (_, _) =>
        {
            // Set before cancelling so a search that finishes or fails afterwards skips all UI
            // updates.
            _closed = true;
            var cancellation = _cancellation;
            _cancellation = null;
            if (cancellation != null)
            {
                try
                {
                    // Cancel can throw ObjectDisposedException when the running search's finally
                    // block has already disposed this source.
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                // The finally block of the running search disposes it again; a second Dispose is
                // harmless.
                cancellation.Dispose();
            }
        };
    }

    /// <summary>The folder the user searched from. Shown in the dialog, still editable.</summary>
    public string Root { get; }

    /// <summary>
    /// The folder the user picked, or null when they did not pick one.
    /// </summary>
    public RemoteSearchMatch? SelectedMatch { get; private set; }

    /// <summary>
    /// Blank fields fall back to defaults: the path to Root and the pattern to "*", so an empty
    /// name box matches everything.
    /// </summary>
    private RemoteSearchOptions BuildOptions()
    {
        return new RemoteSearchOptions
        {
            Root = string.IsNullOrWhiteSpace(PathBox.Text) ? Root : PathBox.Text.Trim(),
            Pattern = string.IsNullOrWhiteSpace(PatternBox.Text) ? "*" : PatternBox.Text.Trim(),
            Regex = RegexBox.IsChecked == true,
            IncludeDirectories = FoldersBox.IsChecked == true,
            IncludeHidden = HiddenBox.IsChecked == true,
            SkipDefaultExclusions = NoiseBox.IsChecked == true
        };
    }

    /// <summary>
    /// Runs the search from the current controls. A new search cancels any one still in flight,
    /// so the Search button can be pressed again without racing the previous listing.
    /// </summary>
    private async Task SearchAsync()
    {
        // The field is cleared before the old source is cancelled, so the old search's finally
        // block sees it is no longer current and leaves the controls to this one.
        var previous = _cancellation;
        _cancellation = null;
        if (previous != null)
        {
            try
            {
                previous.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            previous.Dispose();
        }
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;

        ErrorBar.IsOpen = false;
        SelectedMatch = null;
        IsPrimaryButtonEnabled = false;
        // Results are cleared before awaiting, so rows from a previous search cannot be opened
        // while a new one runs.
        ResultsList.ItemsSource = null;
        EmptyText.Visibility = Visibility.Collapsed;
        SummaryText.Text = string.Empty;
        StatusText.Text = "Searching…";
        SearchRing.IsActive = true;
        SearchButton.IsEnabled = false;
        StopButton.IsEnabled = true;

        try
        {
            // Each call gets its own token source, so a token cancelled by Stop or by a newer
            // search only ever affects the search it was created for.
            var outcome = await _search(BuildOptions(), null, cancellation.Token);
            // A search that was superseded or whose dialog has closed can still complete normally;
            // its results are dropped so they never overwrite a newer search or touch a closed
            // dialog.
            if (cancellation.IsCancellationRequested || _closed)
            {
                return;
            }

            ResultsList.ItemsSource = outcome.Matches;
            var count = outcome.Matches.Count;
            StatusText.Text = count == 1 ? "1 match" : $"{count} matches";
            EmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var summary = outcome.DirectoriesVisited == 1
                ? "1 folder searched"
                : $"{outcome.DirectoriesVisited} folders searched";
            if (outcome.DirectoriesSkipped > 0)
            {
                summary += $", {outcome.DirectoriesSkipped} skipped";
            }
            if (outcome.Truncated)
            {
                summary += " — stopped at the result limit";
            }
            SummaryText.Text = summary;

            // Preselect the first result so Open works without an extra click.
            if (count > 0)
            {
                ResultsList.SelectedIndex = 0;
            }
        }
        catch (OperationCanceledException)
        {
            if (!_closed)
            {
                StatusText.Text = "Search stopped";
            }
        }
        catch (Exception error)
        {
            if (_closed)
            {
                return;
            }
            // Keep the dialog open so the pattern or the path can be corrected.
            ErrorBar.Message = error.Message;
            ErrorBar.IsOpen = true;
            StatusText.Text = "Search failed";
        }
        finally
        {
            // Only tidy up if this is still the current search. A newer search that cancelled us
            // owns the controls now.
            if (ReferenceEquals(_cancellation, cancellation))
            {
                _cancellation = null;
                SearchRing.IsActive = false;
                SearchButton.IsEnabled = true;
                StopButton.IsEnabled = false;
            }
            // The source is disposed whether or not this search is still current; a newer search
            // may already have disposed it, which is harmless for a CancellationTokenSource.
            cancellation.Dispose();
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Disabled at once so repeated clicks cannot cancel again; the finally block of the
        // current search turns it back on.
        StopButton.IsEnabled = false;
        StatusText.Text = "Stopping…";
        try
        {
            // Only requests cancellation; the running search updates the status and restores the
            // buttons when it ends.
            _cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Enter in the pattern box starts a search.
    /// </summary>
    private async void PatternBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
        {
            return;
        }

        // Marked handled so Enter does not also reach the dialog and trigger its default Open
        // button.
        e.Handled = true;
        await SearchAsync();
    }

    /// <summary>
    /// Open is only available while a result is selected; a double-click chooses a result the
    /// same way selecting a row and pressing Open does.
    /// </summary>
    private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Open is enabled only while a result is selected.
        IsPrimaryButtonEnabled = ResultsList.SelectedItem is RemoteSearchMatch;
    }

    private void ResultsList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (ResultsList.SelectedItem is not RemoteSearchMatch)
        {
            return;
        }
        SelectedMatch = (RemoteSearchMatch)ResultsList.SelectedItem;
        // SelectedMatch is set before Hide so the caller can read it as soon as the dialog
        // returns.
        Hide();
    }

    /// <summary>
    /// Open picks the selected result.
    /// </summary>
    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (ResultsList.SelectedItem is not RemoteSearchMatch match)
        {
            // Nothing was chosen, so the dialog stays open.
            args.Cancel = true;
            return;
        }
        // Leaving args.Cancel unset lets the dialog close with this match as the result.
        SelectedMatch = match;
    }
}
