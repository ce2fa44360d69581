using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.App.Views
{
    /// <summary>
    /// CompareDialog
    /// </summary>
    public sealed partial class CompareDialog : ContentDialog
    {
        private readonly Func<ComparisonOptions, CancellationToken, Task<ComparisonResult>> _scan;
        private readonly ISyncProfileStore _profileStore;
        private readonly Guid _siteId;
        private CancellationTokenSource _scanCancellation;
        private ComparisonResult _result;
        private bool _applyingProfile;
        private bool _ready;
        private List<SyncProfile> _profiles = new List<SyncProfile>();

        public CompareDialog(
            string localRoot,
            string remoteRoot,
            Func<ComparisonOptions, CancellationToken, Task<ComparisonResult>> scan,
            Guid siteId = default,
            ISyncProfileStore profileStore = null)
        {
            LocalRoot = localRoot;
            RemoteRoot = remoteRoot;
            _scan = scan;
            _siteId = siteId;
            _profileStore = profileStore;

            InitializeComponent();
            DialogTheme.Apply(this);

            Opened += OnOpened;
            Closed += (_, _) => _scanCancellation?.Cancel();
        }

        public string LocalRoot { get; }

        public string RemoteRoot { get; }

        public ComparisonSelection Result { get; private set; }

        private async void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            _ready = true;
            await LoadProfilesAsync();
            await ScanAsync();
        }

        private async void Options_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready || _applyingProfile)
                return;

            await ScanAsync();
        }

        private async void Rescan_Click(object sender, RoutedEventArgs e)
        {
            await ScanAsync();
        }

        private ComparisonOptions BuildOptions()
        {
            return new ComparisonOptions
            {
                Direction = DownloadRadio.IsChecked == true ? SyncDirection.Download : SyncDirection.Upload,
                CompareTimestamps = TimestampSwitch.IsOn,
                DeleteExtras = DeleteSwitch.IsOn,
                IncludeSubdirectories = true
            };
        }

        private async Task ScanAsync()
        {
            _scanCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _scanCancellation = cancellation;

            ScanRing.IsActive = true;
            RescanButton.IsEnabled = false;
            IsPrimaryButtonEnabled = false;
            ErrorBar.IsOpen = false;
            SummaryText.Text = "Scanning...";

            var options = BuildOptions();
            try
            {
                var result = await _scan(options, cancellation.Token);
                if (cancellation.IsCancellationRequested)
                    return;

                _result = result;
                var differences = result.Entries
                    .Where(entry => entry.State != ComparisonState.Same)
                    .ToList();

                EntryList.ItemsSource = differences;
                EmptyPanel.Visibility = differences.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                EmptyText.Text = "The folders match.";

                string itemSuffix = result.Total == 1 ? "" : "s";
                string differenceSuffix = result.DifferenceCount == 1 ? "" : "s";
                SummaryText.Text =
                    $"{result.Total} item{itemSuffix} scanned — {result.DifferenceCount} difference{differenceSuffix}, " +
                    $"{result.TransferCount} to copy, {result.DeleteCount} to delete.";

                IsPrimaryButtonEnabled = result.TransferCount + result.DeleteCount > 0;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (cancellation.IsCancellationRequested)
                    return;

                _result = null;
                EntryList.ItemsSource = null;
                EmptyPanel.Visibility = Visibility.Collapsed;
                ErrorBar.Message = ex.Message;
                ErrorBar.IsOpen = true;
                SummaryText.Text = "Comparison failed.";
                IsPrimaryButtonEnabled = false;
            }
            finally
            {
                if (ReferenceEquals(_scanCancellation, cancellation))
                {
                    ScanRing.IsActive = false;
                    RescanButton.IsEnabled = true;
                }
            }
        }

        private async Task LoadProfilesAsync()
        {
            if (_profileStore == null || _siteId == Guid.Empty)
            {
                ProfileBox.IsEnabled = false;
                ProfileNameBox.IsEnabled = false;
                return;
            }

            try
            {
                var profiles = await _profileStore.GetForSiteAsync(_siteId, CancellationToken.None);
                _profiles = profiles.ToList();

                _applyingProfile = true;
                ProfileBox.ItemsSource = _profiles;
                ProfileBox.SelectedIndex = -1;
                _applyingProfile = false;
            }
            catch (Exception ex)
            {
                ShowProfileMessage(InfoBarSeverity.Error, "Profiles could not be loaded", ex.Message);
            }
        }

        private async void Profile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || _applyingProfile)
                return;

            if (ProfileBox.SelectedItem is not SyncProfile profile)
                return;

            bool sameFolders =
                string.Equals(profile.SourcePath, LocalRoot, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(profile.DestinationPath, RemoteRoot, StringComparison.OrdinalIgnoreCase);
            if (!sameFolders)
            {
                ShowProfileMessage(InfoBarSeverity.Warning, "Profile belongs to other folders",
                    profile.SourcePath + " → " + profile.DestinationPath);
                return;
            }

            _applyingProfile = true;
            UploadRadio.IsChecked = profile.Mode == SyncDirection.Upload;
            DownloadRadio.IsChecked = profile.Mode == SyncDirection.Download;
            TimestampSwitch.IsOn = profile.CompareTimestamps;
            DeleteSwitch.IsOn = profile.DeleteExtras;
            _applyingProfile = false;

            ShowProfileMessage(InfoBarSeverity.Informational, "Profile: " + profile.Name, string.Empty);
            await ScanAsync();
        }

        private async void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_profileStore == null || _siteId == Guid.Empty)
                return;

            string name = ProfileNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                ShowProfileMessage(InfoBarSeverity.Warning, "Enter a profile name", "Type a name beside Save.");
                return;
            }

            var options = BuildOptions();
            var profile = _profiles.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.SourcePath, LocalRoot, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.DestinationPath, RemoteRoot, StringComparison.OrdinalIgnoreCase));

            profile ??= new SyncProfile
            {
                Name = name,
                SourcePath = LocalRoot,
                DestinationPath = RemoteRoot,
                DestinationSiteId = _siteId
            };

            profile.Mode = options.Direction;
            profile.CompareTimestamps = options.CompareTimestamps;
            profile.DeleteExtras = options.DeleteExtras;
            profile.UpdatedUtc = DateTime.UtcNow;

            try
            {
                await _profileStore.SaveAsync(profile, CancellationToken.None);
                ProfileNameBox.Text = string.Empty;
                await LoadProfilesAsync();
                ShowProfileMessage(InfoBarSeverity.Success, "Saved profile: " + profile.Name, string.Empty);
            }
            catch (Exception ex)
            {
                ShowProfileMessage(InfoBarSeverity.Error, "Profile could not be saved", ex.Message);
            }
        }

        private async void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_profileStore == null)
                return;

            if (ProfileBox.SelectedItem is not SyncProfile profile)
            {
                ShowProfileMessage(InfoBarSeverity.Warning, "Select a profile first", string.Empty);
                return;
            }

            try
            {
                await _profileStore.DeleteAsync(profile.Id, CancellationToken.None);
                await LoadProfilesAsync();
                ShowProfileMessage(InfoBarSeverity.Informational, "Deleted profile: " + profile.Name, string.Empty);
            }
            catch (Exception ex)
            {
                ShowProfileMessage(InfoBarSeverity.Error, "Profile could not be deleted", ex.Message);
            }
        }

        private void ShowProfileMessage(InfoBarSeverity severity, string title, string message)
        {
            ProfileBar.Severity = severity;
            ProfileBar.Title = title;
            ProfileBar.Message = message;
            ProfileBar.IsOpen = true;
        }

        private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (_result == null || _result.TransferCount + _result.DeleteCount == 0)
            {
                args.Cancel = true;
                return;
            }

            Result = new ComparisonSelection
            {
                Result = _result,
                Options = BuildOptions()
            };
        }
    }
}
