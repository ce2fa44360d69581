/*
 * Copies a saved site profile, or a fresh FTP default, into the form controls in Load, and reads
 * them back into a cloned profile in TryBuildResult. The protocol and authentication choices show
 * or hide the panels that depend on them. TryBuildResult checks the host first and then
 * SiteValidator, and only on success sets Result, which holds any typed password and passphrase
 * apart from the profile. Test connection runs that same build, protects the secrets through the
 * vault, connects and lists the start folder, then reports either outcome in an info bar.
 * _lastProtocol links the two selection handlers, so a port still at the previous protocol's
 * default follows a protocol change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.Views;

/// <summary>
/// Structured add/edit editor for a single saved site: host, protocol, authentication,
/// remote/local folders and the per-site override options. Inline validation calls
/// <see cref="SiteValidator"/>.
/// </summary>
public sealed partial class SiteEditorView : UserControl
{
    /// <summary>
    /// Working copy the form was loaded from; TryBuildResult clones it again, so profile fields the
    /// form never shows carry into the result unchanged.
    /// </summary>
    private SiteProfile _editing = new();
    /// <summary>
    /// Protocol before the latest selection change; the handlers compare the port against its
    /// default to tell a default port from one the user typed.
    /// </summary>
    private ProtocolKind _lastProtocol;
    /// <summary>
    /// Set while a connection test is awaiting, so a second click returns at once.
    /// </summary>
    private bool _testing;

    /// <summary>
    /// Stays null until a build succeeds; a failed build does not reset it.
    /// </summary>
    public SiteEditorResult? Result { get; private set; }

    public SiteEditorView()
    {
        InitializeComponent();
    }

    /// <summary>Populates the view from an existing site (or blank defaults for a new one).</summary>
    public void Load(SiteProfile? site, IReadOnlyList<string> groups)
    {
        // Cloning keeps edits off the caller's profile; a new site starts as FTP on port 21 in the
        // first supplied group, or "Sites" when the list is empty.
        _editing = site?.Clone() ?? new SiteProfile
        {
            Name = string.Empty,
            GroupName = groups.FirstOrDefault() ?? "Sites",
            Protocol = ProtocolKind.Ftp,
            Port = 21,
        };
        // Seeds the port rule with the loaded protocol, so selecting it in the combo below does
        // not overwrite a saved custom port.
        _lastProtocol = _editing.Protocol;

        // Blank names are dropped, case-only duplicates collapse to their first spelling, and the
        // rest are sorted; "Work", "work", " " and "Home" give "Home", "Work".
        var groupChoices = groups.Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (groupChoices.Count == 0)
        {
            groupChoices.Add("Sites");
        }

        GroupBox.ItemsSource = groupChoices;
        GroupBox.Text = string.IsNullOrWhiteSpace(_editing.GroupName) ? groupChoices[0] : _editing.GroupName;

        NameBox.Text = _editing.Name;
        HostBox.Text = _editing.Host;
        PortBox.Value = _editing.Port;
        UserBox.Text = _editing.Username;
        // An empty remote path is shown as the root "/".
        RemotePathBox.Text = string.IsNullOrWhiteSpace(_editing.InitialRemotePath) ? "/" : _editing.InitialRemotePath;
        PassiveToggle.IsOn = _editing.Passive;
        ValidateCertificateToggle.IsOn = _editing.ValidateCertificate;
        NotesBox.Text = _editing.Notes;

        KeyPathBox.Text = _editing.PrivateKeyPath ?? string.Empty;
        // Secrets are never read back into the form: both secret boxes start empty, and the
        // plain-text twin starts hidden so the masked box is in use.
        PassphraseBox.Password = string.Empty;
        PasswordBoxControl.Password = string.Empty;
        PasswordVisibleBox.Text = string.Empty;
        PasswordVisibleBox.Visibility = Visibility.Collapsed;
        PasswordBoxControl.Visibility = Visibility.Visible;
        PasswordRevealGlyph.Glyph = "\uE7B3";
        AutomationProperties.SetName(PasswordRevealButton, "Show password");
        ToolTipService.SetToolTip(PasswordRevealButton, "Show password");

        LocalStartPathBox.Text = _editing.LocalStartPath;
        TimeoutOverrideBox.Value = _editing.ConnectTimeoutSeconds;
        KeepAliveOverrideBox.Value = _editing.KeepAliveSeconds;
        ConcurrencyOverrideBox.Value = _editing.MaxConcurrentTransfers;
        BandwidthOverrideBox.Value = _editing.BandwidthLimitKBps;
        SelectEncoding(_editing.EncodingName);
        SelectConflict(_editing.DefaultConflictPolicy);
        // Index 0 stands for null (no per-site override), 1 for true and 2 for false;
        // TryBuildResult maps the same indices back.
        VerifyOverrideBox.SelectedIndex = _editing.VerifyTransfers is null ? 0 : _editing.VerifyTransfers.Value ? 1 : 2;
        SkipPatternsBox.Text = _editing.SkipPatterns;
        FavoriteToggle.IsOn = _editing.IsFavorite;
        PinnedToggle.IsOn = _editing.IsPinned;

        // Implicit FTPS is the second entry of the FTPS mode list.
        FtpsModeBox.SelectedIndex = _editing.Protocol == ProtocolKind.FtpsImplicit ? 1 : 0;
        // FtpsModeBox is set first so that SelectedProtocol, read by the selection handlers,
        // already tells implicit from explicit FTPS.
        SelectProtocol(_editing.Protocol);
        SelectAuth(_editing.AuthMethod);
        // Only an existing site gets the "leave blank to keep" wording, matching TryBuildResult
        // turning an empty password into null.
        UpdatePasswordHint(isExisting: site is not null);
        UpdateConditionalVisibility();

        ErrorBar.IsOpen = false;
        TestBar.IsOpen = false;
        HostErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the edited site, assigning typed secrets to their dedicated fields. Returns
    /// <c>false</c> and sets <paramref name="error"/> when validation fails.
    /// </summary>
    public bool TryBuildResult(out string? error)
    {
        error = null;
        // Clears the host error from the previous attempt so only this attempt's outcome shows.
        HostErrorText.Visibility = Visibility.Collapsed;

        var protocol = SelectedProtocol();
        var auth = SelectedAuth();
        var site = _editing.Clone();

        site.Name = NameBox.Text.Trim();
        site.GroupName = string.IsNullOrWhiteSpace(GroupBox.Text) ? "Sites" : GroupBox.Text.Trim();
        site.Protocol = protocol;
        site.Host = HostBox.Text.Trim();
        // An empty port box (NaN) takes the protocol's default port; otherwise the value is
        // rounded, so 2121.6 becomes 2122.
        site.Port = double.IsNaN(PortBox.Value) ? protocol.DefaultPort() : (int)Math.Round(PortBox.Value);
        site.Username = UserBox.Text.Trim();
        // Only SFTP keeps the chosen method; FTP and FTPS always store Password, even if Key was
        // picked before the protocol changed.
        site.AuthMethod = protocol == ProtocolKind.Sftp ? auth : AuthenticationMethod.Password;
        site.InitialRemotePath = string.IsNullOrWhiteSpace(RemotePathBox.Text) ? "/" : RemotePathBox.Text.Trim();
        site.Passive = PassiveToggle.IsOn;
        site.ValidateCertificate = ValidateCertificateToggle.IsOn;
        site.Notes = NotesBox.Text.Trim();
        // A blank key path is stored as null rather than an empty string.
        site.PrivateKeyPath = string.IsNullOrWhiteSpace(KeyPathBox.Text) ? null : KeyPathBox.Text.Trim();
        site.LocalStartPath = LocalStartPathBox.Text.Trim();
        site.ConnectTimeoutSeconds = Number(TimeoutOverrideBox);
        site.KeepAliveSeconds = Number(KeepAliveOverrideBox);
        site.MaxConcurrentTransfers = Number(ConcurrencyOverrideBox);
        site.BandwidthLimitKBps = Number(BandwidthOverrideBox);
        site.EncodingName = SelectedEncoding();
        site.DefaultConflictPolicy = SelectedConflict();
        // Any index other than 1 or 2, including -1 when nothing is selected, gives null.
        site.VerifyTransfers = VerifyOverrideBox.SelectedIndex switch { 1 => true, 2 => false, _ => (bool?)null };
        site.SkipPatterns = SkipPatternsBox.Text.Trim();
        site.IsFavorite = FavoriteToggle.IsOn;
        site.IsPinned = PinnedToggle.IsOn;

        // A missing host is caught before the validator, so its message appears inline under the
        // host box with focus there, and the error bar stays closed.
        if (string.IsNullOrWhiteSpace(site.Host))
        {
            HostErrorText.Text = "Enter a server host name or IP address.";
            HostErrorText.Visibility = Visibility.Visible;
            HostBox.Focus(FocusState.Programmatic);
            error = HostErrorText.Text;
            ErrorBar.IsOpen = false;
            return false;
        }

        // Every validator message is joined into the banner, while error carries only the first.
        var problems = SiteValidator.Validate(site);
        if (problems.Count > 0)
        {
            error = problems[0];
            ErrorBar.Title = "Check the highlighted fields";
            ErrorBar.Message = string.Join(" ", problems);
            ErrorBar.IsOpen = true;
            return false;
        }

        // Reads whichever password box is visible, because the reveal toggle copies text only at
        // each switch and the hidden box may be stale.
        var password = PasswordVisibleBox.Visibility == Visibility.Visible ? PasswordVisibleBox.Text : PasswordBoxControl.Password;
        var passphrase = PassphraseBox.Password;
        // Empty secrets become null, in line with the password hint that a blank field keeps the
        // saved password.
        Result = new SiteEditorResult
        {
            Site = site,
            Password = string.IsNullOrEmpty(password) ? null : password,
            Passphrase = string.IsNullOrEmpty(passphrase) ? null : passphrase,
        };
        ErrorBar.IsOpen = false;
        return true;
    }

    private void UpdatePasswordHint(bool isExisting)
    {
        PasswordLabel.Text = isExisting ? "Password (leave blank to keep the saved password)" : "Password";
        PasswordBoxControl.PlaceholderText = isExisting ? "Unchanged if left blank" : "Password for this account";
        PasswordVisibleBox.PlaceholderText = PasswordBoxControl.PlaceholderText;
    }

    /// <summary>
    /// The protocol comes from the selected item's Tag; "Ftps" splits on FtpsModeBox index 1 into
    /// implicit or explicit, and a missing tag or selection gives Ftp.
    /// </summary>
    private ProtocolKind SelectedProtocol() => ((ProtocolBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
    {
        "Ftps" => FtpsModeBox.SelectedIndex == 1 ? ProtocolKind.FtpsImplicit : ProtocolKind.Ftps,
        "Sftp" => ProtocolKind.Sftp,
        _ => ProtocolKind.Ftp,
    };

    /// <summary>
    /// A missing or unparseable tag falls back to Password.
    /// </summary>
    private AuthenticationMethod SelectedAuth() =>
        Enum.TryParse((AuthBox.SelectedItem as ComboBoxItem)?.Tag as string, out AuthenticationMethod method)
            ? method
            : AuthenticationMethod.Password;

    /// <summary>
    /// Both FTPS kinds share entry 1, with FtpsModeBox carrying the implicit or explicit choice.
    /// </summary>
    private void SelectProtocol(ProtocolKind protocol) => ProtocolBox.SelectedIndex = protocol switch
    {
        ProtocolKind.Ftps or ProtocolKind.FtpsImplicit => 1,
        ProtocolKind.Sftp => 2,
        _ => 0,
    };

    private void SelectAuth(AuthenticationMethod auth) => AuthBox.SelectedIndex = auth == AuthenticationMethod.Key ? 1 : 0;

    private void SelectEncoding(string name)
    {
        // Names are trimmed and upper-cased before matching, so " latin1" selects entry 1; null
        // and unknown names select entry 0, so saving replaces them with entry 0's tag, or "UTF-8"
        // if it has none.
        EncodingBox.SelectedIndex = (name ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "ISO-8859-1" or "LATIN1" or "LATIN-1" => 1,
            "ASCII" or "US-ASCII" => 2,
            _ => 0,
        };
    }

    private string SelectedEncoding() => (EncodingBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "UTF-8";

    /// <summary>
    /// Every policy not listed maps to entry 0; SelectedConflict parses the tags back and falls
    /// back to Ask.
    /// </summary>
    private void SelectConflict(ConflictPolicy policy) => ConflictPolicyBox.SelectedIndex = policy switch
    {
        ConflictPolicy.Overwrite => 1,
        ConflictPolicy.ResumeByOffset => 2,
        ConflictPolicy.AppendOnly => 3,
        ConflictPolicy.SkipExisting => 4,
        ConflictPolicy.KeepBoth => 5,
        ConflictPolicy.Cancel => 6,
        _ => 0,
    };

    private ConflictPolicy SelectedConflict() =>
        Enum.TryParse((ConflictPolicyBox.SelectedItem as ComboBoxItem)?.Tag as string, out ConflictPolicy policy)
            ? policy
            : ConflictPolicy.Ask;

    /// <summary>
    /// An empty box (NaN) gives 0, and Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5
    /// becomes 4.
    /// </summary>
    private static int Number(NumberBox box) => double.IsNaN(box.Value) ? 0 : (int)Math.Round(box.Value);

    private void ProtocolBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var protocol = SelectedProtocol();

        // Keep the port in sync with sensible protocol defaults unless the user typed a custom one.
        if (PortBox is not null)
        {
            // The port follows the protocol only when it is empty, zero or the previous protocol's
            // default; FTP to SFTP moves 21 to SFTP's default but leaves 2121. The cast truncates
            // rather than rounds.
            var current = double.IsNaN(PortBox.Value) ? 0 : (int)PortBox.Value;
            if (current == 0 || current == _lastProtocol.DefaultPort())
            {
                PortBox.Value = protocol.DefaultPort();
            }
        }

        // Recorded after the port check, so the next change compares against this protocol's
        // default.
        _lastProtocol = protocol;
        UpdateConditionalVisibility();
    }

    /// <summary>
    /// Applies the same port rule, because switching between explicit and implicit FTPS changes the
    /// protocol without changing ProtocolBox.
    /// </summary>
    private void FtpsModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var protocol = SelectedProtocol();
        if (PortBox is not null)
        {
            var current = double.IsNaN(PortBox.Value) ? 0 : (int)PortBox.Value;
            if (current == 0 || current == _lastProtocol.DefaultPort())
            {
                PortBox.Value = protocol.DefaultPort();
            }
        }

        _lastProtocol = protocol;
        UpdateConditionalVisibility();
    }

    private void AuthBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateConditionalVisibility();

    /// <summary>
    /// Typing hides the inline host error left by the last build.
    /// </summary>
    private void HostBox_TextChanged(object sender, TextChangedEventArgs e) => HostErrorText.Visibility = Visibility.Collapsed;

    private void UpdateConditionalVisibility()
    {
        // Skips the update if it runs before the panels exist.
        if (PasswordPanel is null || KeyPanel is null)
        {
            return;
        }

        var protocol = SelectedProtocol();
        var isSftp = protocol == ProtocolKind.Sftp;
        var isFtpish = protocol is ProtocolKind.Ftps or ProtocolKind.FtpsImplicit;
        // Key authentication counts only under SFTP, so a Key choice left in AuthBox does not hide
        // the password panel for FTP or FTPS.
        var keyAuth = isSftp && SelectedAuth() == AuthenticationMethod.Key;

        FtpsModePanel.Visibility = isFtpish ? Visibility.Visible : Visibility.Collapsed;
        AuthPanel.Visibility = isSftp ? Visibility.Visible : Visibility.Collapsed;
        PasswordPanel.Visibility = keyAuth ? Visibility.Collapsed : Visibility.Visible;
        KeyPanel.Visibility = keyAuth ? Visibility.Visible : Visibility.Collapsed;
        ValidateCertificateToggle.Visibility = isFtpish ? Visibility.Visible : Visibility.Collapsed;
        // Passive mode applies only to the FTP family; it is disabled rather than hidden under
        // SFTP, so its value stays visible.
        PassiveToggle.IsEnabled = !isSftp;
    }

    private void PasswordReveal_Click(object sender, RoutedEventArgs e)
    {
        // Text is copied across at every switch, so both boxes match right after a toggle; later
        // edits live only in the visible box.
        if (PasswordVisibleBox.Visibility != Visibility.Visible)
        {
            PasswordVisibleBox.Text = PasswordBoxControl.Password;
            PasswordVisibleBox.Visibility = Visibility.Visible;
            PasswordBoxControl.Visibility = Visibility.Collapsed;
            PasswordVisibleBox.Focus(FocusState.Programmatic);
            PasswordVisibleBox.SelectAll();
            AutomationProperties.SetName(PasswordRevealButton, "Hide password");
            ToolTipService.SetToolTip(PasswordRevealButton, "Hide password");
        }
        else
        {
            PasswordBoxControl.Password = PasswordVisibleBox.Text;
            PasswordBoxControl.Visibility = Visibility.Visible;
            PasswordVisibleBox.Visibility = Visibility.Collapsed;
            PasswordBoxControl.Focus(FocusState.Programmatic);
            AutomationProperties.SetName(PasswordRevealButton, "Show password");
            ToolTipService.SetToolTip(PasswordRevealButton, "Show password");
        }
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        if (_testing)
        {
            return;
        }

        // Runs the full build and validation, so a failure shows its usual inline or banner
        // message, and a passing test also sets Result.
        if (!TryBuildResult(out var validationError) || Result is null)
        {
            return;
        }

        // Without a service container the test does nothing.
        var services = App.Services;
        if (services is null)
        {
            return;
        }

        // Build a transient site (with unsaved secrets protected in memory) so we can test
        // connectivity without committing the site first.
        var candidate = Result.Site;
        if (string.IsNullOrWhiteSpace(candidate.Name))
        {
            candidate.Name = candidate.Host;
        }

        var password = Result.Password;
        if (password is not null)
        {
            // Only typed secrets are protected here; a blank field leaves whatever protected value
            // was cloned from the loaded profile.
            candidate.ProtectedPassword = services.Vault.Protect(password);
        }

        var passphrase = Result.Passphrase;
        if (passphrase is not null)
        {
            candidate.ProtectedKeyPassphrase = services.Vault.Protect(passphrase);
        }

        // The flag and button are set before the first await, and the finally block restores them
        // after success or failure.
        _testing = true;
        TestConnectionButton.IsEnabled = false;
        TestProgress.IsActive = true;
        TestProgress.Visibility = Visibility.Visible;
        TestBar.IsOpen = false;

        try
        {
            // await using disposes the connection when the try block exits, including after an
            // exception.
            await using var fileSystem = services.Factory.Create(candidate);
            await fileSystem.ConnectAsync();
            var path = string.IsNullOrWhiteSpace(candidate.InitialRemotePath) ? "/" : candidate.InitialRemotePath;
            // "~" is resolved to the working directory the server reports after connecting.
            if (path == "~")
            {
                path = fileSystem.WorkingDirectory;
            }

            // Success needs both the connection and a listing of the start folder; an exception
            // from either, or from Create, shows its message in the bar.
            await fileSystem.ListAsync(path);
            TestBar.Severity = InfoBarSeverity.Success;
            TestBar.Title = "Connection successful";
            TestBar.Message = $"Connected to {candidate.Host}:{candidate.Port} and listed {path}.";
            TestBar.IsOpen = true;
        }
        catch (Exception ex)
        {
            TestBar.Severity = InfoBarSeverity.Error;
            TestBar.Title = "Connection failed";
            TestBar.Message = ex.Message;
            TestBar.IsOpen = true;
        }
        finally
        {
            _testing = false;
            TestConnectionButton.IsEnabled = true;
            TestProgress.IsActive = false;
            TestProgress.Visibility = Visibility.Collapsed;
        }
    }

    private async void BrowseKey_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled or empty pick leaves the key path unchanged.
        var path = await FilePickers.PickFileAsync();
        if (!string.IsNullOrWhiteSpace(path))
        {
            KeyPathBox.Text = path;
        }
    }

    private async void BrowseLocalStart_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled or empty pick leaves the local start path unchanged.
        var folder = await FilePickers.PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            LocalStartPathBox.Text = folder;
        }
    }
}
