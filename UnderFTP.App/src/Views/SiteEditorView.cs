/*
 * A form for creating or editing a saved server profile. Load copies a profile into the controls,
 * and TryBuildResult reads them back into a fresh clone, validates it and publishes it through
 * Result along with any newly typed secrets. The selection-changed handlers keep the port default
 * and the visible panels in step with the chosen protocol, login method and proxy. The fields
 * _lastProtocol and _isExistingSite carry state from Load into those handlers.
 * TestConnection_Click reuses TryBuildResult, connects with the built profile and lists its start
 * folder to report success or failure.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.Core.Models;
using UnderFTP.App.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using UnderFTP.Core.Services;

namespace UnderFTP.App.Views;

public sealed partial class SiteEditorView : UserControl
{
    /// <summary>
    /// Working copy of the profile as loaded. TryBuildResult clones it again, so a failed
    /// validation never leaves half-applied edits here, and fields this form does not show carry
    /// through unchanged.
    /// </summary>
    private SiteProfile _editing = new();
    /// <summary>
    /// Protocol that was in effect before the latest selection change. The port handlers compare
    /// the current port with this protocol's default to decide whether the user customised the
    /// port.
    /// </summary>
    private ProtocolKind _lastProtocol;
    /// <summary>
    /// Set while a connection test is awaiting, so a second click returns at once instead of
    /// starting a parallel test.
    /// </summary>
    private bool _testing;
    /// <summary>
    /// Remembered from Load so UpdateConditionalVisibility can restore the right password hint
    /// after leaving keyboard-interactive or agent login.
    /// </summary>
    private bool _isExistingSite;

    public SiteEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Set only when TryBuildResult succeeds. A failed attempt leaves the previous value in place.
    /// </summary>
    internal SiteEditorResult? Result { get; private set; }

    /// <summary>
    /// Fills every control from a clone of site, or from a new FTP profile when site is null.
    /// Secret boxes always start empty because only protected forms are stored. A blank entry on
    /// save therefore means "no new secret".
    /// </summary>
    public void Load(SiteProfile? site, IReadOnlyList<string> groups)
    {
        _editing = site?.Clone() ?? new SiteProfile
        {
            Name = string.Empty,
            GroupName = groups.FirstOrDefault() ?? "Sites",
            Protocol = ProtocolKind.Ftp,
            Port = 21
        };
        _lastProtocol = _editing.Protocol;
        _isExistingSite = site is not null;

        // Drops blank names, removes case-insensitive duplicates and sorts. For example ["Work",
        // "work", " ", "Home"] becomes ["Home", "Work"], because Distinct keeps the first spelling
        // it meets.
        var groupList = groups
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (groupList.Count == 0)
        {
            groupList.Add("Sites");
        }

        GroupBox.ItemsSource = groupList;
        // A profile with no group shows the first sorted group, which is "Sites" when no usable
        // groups were passed.
        GroupBox.Text = string.IsNullOrWhiteSpace(_editing.GroupName) ? groupList[0] : _editing.GroupName;
        NameBox.Text = _editing.Name;
        HostBox.Text = _editing.Host;
        // The port is assigned before SelectProtocol at the end of Load. That way the selection
        // handler it may trigger sees the loaded port and keeps a custom value.
        PortBox.Value = _editing.Port;
        UserBox.Text = _editing.Username;
        RemotePathBox.Text = string.IsNullOrWhiteSpace(_editing.InitialRemotePath) ? "/" : _editing.InitialRemotePath;
        PassiveToggle.IsOn = _editing.Passive;
        ValidateCertificateToggle.IsOn = _editing.ValidateCertificate;
        NotesBox.Text = _editing.Notes;
        KeyPathBox.Text = _editing.PrivateKeyPath ?? string.Empty;
        // All secret boxes are cleared and the reveal toggle is reset to its hidden state. This
        // stops text from a previously loaded profile from showing through when the control is
        // reused.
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
        // Index 0 means "use the global setting" (null), 1 forces verification on and 2 forces it
        // off. SelectedIndex mapping in TryBuildResult reverses this.
        VerifyOverrideBox.SelectedIndex = _editing.VerifyTransfers == null
            ? 0
            : (_editing.VerifyTransfers.Value ? 1 : 2);
        SkipPatternsBox.Text = _editing.SkipPatterns;
        FavoriteToggle.IsOn = _editing.IsFavorite;
        PinnedToggle.IsOn = _editing.IsPinned;
        SelectProxy(_editing.ProxyKind);
        ProxyHostBox.Text = _editing.ProxyHost;
        // A stored proxy port outside 1–65535, including 0 for a profile with no proxy, is shown
        // as 1080.
        ProxyPortBox.Value = _editing.ProxyPort is > 0 and <= 65535 ? _editing.ProxyPort : 1080;
        ProxyUsernameBox.Text = _editing.ProxyUsername;
        ProxyPasswordBox.Password = string.Empty;
        ClientCertificatePathBox.Text = _editing.ClientCertificatePath;
        ClientCertificatePasswordBox.Password = string.Empty;
        // SelectProtocol maps FTPS and FTPES to the same list entry, so the mode box carries the
        // distinction. It is set before SelectProtocol so SelectedProtocol reads the right variant
        // when the protocol selection changes.
        FtpsModeBox.SelectedIndex = _editing.Protocol == ProtocolKind.FtpsImplicit ? 1 : 0;
        SelectProtocol(_editing.Protocol);
        SelectAuth(_editing.AuthMethod);
        UpdatePasswordHint(site is not null);
        // Called explicitly because SelectProtocol and SelectAuth raise no selection event when
        // the index is already the same. Without this call the panels could stay laid out for the
        // previous profile.
        UpdateConditionalVisibility();
        ErrorBar.IsOpen = false;
        TestBar.IsOpen = false;
        HostErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds a profile from the controls, validates it and, only on success, stores it with the
    /// typed secrets in Result. A missing host is reported inline under the host box. Other
    /// problems come from SiteValidator: error receives the first issue, and the error bar lists
    /// them all.
    /// </summary>
    public bool TryBuildResult(out string? error)
    {
        error = null;
        HostErrorText.Visibility = Visibility.Collapsed;
        var protocol = SelectedProtocol();
        var auth = SelectedAuth();
        var candidate = _editing.Clone();
        candidate.Name = NameBox.Text.Trim();
        candidate.GroupName = string.IsNullOrWhiteSpace(GroupBox.Text) ? "Sites" : GroupBox.Text.Trim();
        candidate.Protocol = protocol;
        candidate.Host = HostBox.Text.Trim();
        // A cleared NumberBox reports NaN, so an empty port falls back to the selected protocol's
        // default. Other values are rounded to the nearest integer.
        candidate.Port = double.IsNaN(PortBox.Value) ? protocol.DefaultPort() : (int)Math.Round(PortBox.Value);
        candidate.Username = UserBox.Text.Trim();
        // Only SSH protocols offer a login-method choice. Every other protocol is saved as
        // password login, whatever the hidden auth box still holds.
        candidate.AuthMethod = protocol.UsesSsh() ? auth : AuthenticationMethod.Password;
        candidate.InitialRemotePath = string.IsNullOrWhiteSpace(RemotePathBox.Text) ? "/" : RemotePathBox.Text.Trim();
        candidate.Passive = PassiveToggle.IsOn;
        candidate.ValidateCertificate = ValidateCertificateToggle.IsOn;
        candidate.Notes = NotesBox.Text.Trim();
        candidate.PrivateKeyPath = string.IsNullOrWhiteSpace(KeyPathBox.Text) ? null : KeyPathBox.Text.Trim();
        candidate.LocalStartPath = LocalStartPathBox.Text.Trim();
        candidate.ConnectTimeoutSeconds = Number(TimeoutOverrideBox);
        candidate.KeepAliveSeconds = Number(KeepAliveOverrideBox);
        candidate.MaxConcurrentTransfers = Number(ConcurrencyOverrideBox);
        candidate.BandwidthLimitKBps = Number(BandwidthOverrideBox);
        candidate.EncodingName = SelectedEncoding();
        candidate.DefaultConflictPolicy = SelectedConflict();
        candidate.VerifyTransfers = VerifyOverrideBox.SelectedIndex switch
        {
            1 => true,
            2 => false,
            _ => null
        };
        candidate.SkipPatterns = SkipPatternsBox.Text.Trim();
        candidate.IsFavorite = FavoriteToggle.IsOn;
        candidate.IsPinned = PinnedToggle.IsOn;
        candidate.ProxyKind = SelectedProxyKind();
        candidate.ProxyHost = ProxyHostBox.Text.Trim();
        candidate.ProxyPort = double.IsNaN(ProxyPortBox.Value) ? 1080 : (int)Math.Round(ProxyPortBox.Value);
        candidate.ProxyUsername = ProxyUsernameBox.Text.Trim();
        // The client certificate only applies to FTPS and FTPES. Other protocols save an empty
        // path even if the box still has text. The certificate password is still read below from
        // its own box.
        candidate.ClientCertificatePath = protocol is ProtocolKind.FtpsExplicit or ProtocolKind.FtpsImplicit
            ? ClientCertificatePathBox.Text.Trim()
            : string.Empty;

        // Checked before SiteValidator so an empty host gets the inline message and focus instead
        // of the general error bar. The bar is closed so the two messages never show together.
        if (string.IsNullOrWhiteSpace(candidate.Host))
        {
            HostErrorText.Text = "Enter a server host name or IP address.";
            HostErrorText.Visibility = Visibility.Visible;
            HostBox.Focus(FocusState.Programmatic);
            error = HostErrorText.Text;
            ErrorBar.IsOpen = false;
            return false;
        }

        IReadOnlyList<string> issues = SiteValidator.Validate(candidate);
        if (issues.Count > 0)
        {
            error = issues[0];
            ErrorBar.Title = "Check the highlighted fields";
            ErrorBar.Message = string.Join(" ", issues);
            ErrorBar.IsOpen = true;
            return false;
        }

        // The password is read from whichever box is visible. The hidden one only gets a copy when
        // the reveal button is toggled, so it may be out of date.
        var password = PasswordVisibleBox.Visibility == Visibility.Visible
            ? PasswordVisibleBox.Text
            : PasswordBoxControl.Password;
        var passphrase = PassphraseBox.Password;
        // Empty secrets become null, meaning "nothing new entered". For an existing site the
        // password hint tells the user that a blank entry keeps the saved password.
        Result = new SiteEditorResult
        {
            Site = candidate,
            Password = string.IsNullOrEmpty(password) ? null : password,
            Passphrase = string.IsNullOrEmpty(passphrase) ? null : passphrase,
            ProxyPassword = string.IsNullOrEmpty(ProxyPasswordBox.Password) ? null : ProxyPasswordBox.Password,
            ClientCertificatePassword = string.IsNullOrEmpty(ClientCertificatePasswordBox.Password)
                ? null : ClientCertificatePasswordBox.Password
        };
        ErrorBar.IsOpen = false;
        return true;
    }

    /// <summary>
    /// Switches the label and placeholders between the new-site wording and the "leave blank to
    /// keep" wording. The visible-text box copies the placeholder so revealing the password does
    /// not change the hint.
    /// </summary>
    private void UpdatePasswordHint(bool isExisting)
    {
        PasswordLabel.Text = isExisting ? "Password (leave blank to keep the saved password)" : "Password";
        PasswordBoxControl.PlaceholderText = isExisting ? "Unchanged if left blank" : "Password for this account";
        PasswordVisibleBox.PlaceholderText = PasswordBoxControl.PlaceholderText;
    }

    private ProtocolKind SelectedProtocol()
    {
        // The protocol list items carry their protocol name in Tag. The single "Ftps" entry is
        // split by the mode box, where index 1 gives implicit FTPS and anything else explicit.
        // A missing or unknown tag falls back to plain FTP.
        var selected = (ProtocolBox.SelectedItem as ComboBoxItem)?.Tag as string;
        return selected switch
        {
            "Ftp" => ProtocolKind.Ftp,
            "Ftps" => FtpsModeBox.SelectedIndex == 1 ? ProtocolKind.FtpsImplicit : ProtocolKind.FtpsExplicit,
            "Sftp" => ProtocolKind.Sftp,
            "Scp" => ProtocolKind.Scp,
            _ => ProtocolKind.Ftp
        };
    }

    private AuthenticationMethod SelectedAuth()
    {
        // A null or unrecognised tag makes Enum.TryParse fail, which falls back to password login.
        return Enum.TryParse((AuthBox.SelectedItem as ComboBoxItem)?.Tag as string, out AuthenticationMethod method)
            ? method
            : AuthenticationMethod.Password;
    }

    /// <summary>
    /// Inverse of SelectedProtocol. Both FTPS variants share index 1, and any unlisted value shows
    /// as FTP at index 0.
    /// </summary>
    private void SelectProtocol(ProtocolKind protocol)
    {
        ProtocolBox.SelectedIndex = protocol switch
        {
            ProtocolKind.Sftp => 2,
            ProtocolKind.Scp => 3,
            ProtocolKind.FtpsExplicit or ProtocolKind.FtpsImplicit => 1,
            _ => 0
        };
    }

    private void SelectAuth(AuthenticationMethod auth)
    {
        AuthBox.SelectedIndex = auth switch
        {
            AuthenticationMethod.PrivateKey => 1,
            AuthenticationMethod.KeyboardInteractive => 2,
            AuthenticationMethod.Agent => 3,
            _ => 0
        };
    }

    private void SelectProxy(ProxyKind kind)
    {
        ProxyKindBox.SelectedIndex = kind switch
        {
            ProxyKind.Socks5 => 1,
            ProxyKind.HttpConnect => 2,
            ProxyKind.FtpSite => 3,
            _ => 0
        };
    }

    private ProxyKind SelectedProxyKind()
        => Enum.TryParse((ProxyKindBox.SelectedItem as ComboBoxItem)?.Tag as string, out ProxyKind kind)
            ? kind : ProxyKind.None;

    /// <summary>
    /// The stored name is compared trimmed and upper-cased. For example " latin1 " and "ISO-8859-1"
    /// both select index 1, "us-ascii" selects 2, and null or any other name selects 0.
    /// </summary>
    private void SelectEncoding(string? name)
    {
        var value = (name ?? string.Empty).Trim().ToUpperInvariant();
        EncodingBox.SelectedIndex = value is "ISO-8859-1" or "LATIN1" or "LATIN-1"
            ? 1
            : value is "ASCII" or "US-ASCII"
                ? 2
                : 0;
    }

    /// <summary>
    /// Returns the selected item's Tag. "UTF-8" is used when nothing is selected or the item has no
    /// string tag.
    /// </summary>
    private string SelectedEncoding()
        => (EncodingBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "UTF-8";

    /// <summary>
    /// Values not listed, including Ask, select index 0. SelectedConflict falls back to Ask when
    /// the selected tag does not parse.
    /// </summary>
    private void SelectConflict(ConflictPolicy policy)
    {
        ConflictPolicyBox.SelectedIndex = policy switch
        {
            ConflictPolicy.Resume => 1,
            ConflictPolicy.Overwrite => 2,
            ConflictPolicy.Skip => 3,
            ConflictPolicy.Rename => 4,
            ConflictPolicy.OverwriteIfNewer => 5,
            ConflictPolicy.OverwriteIfDifferentSize => 6,
            _ => 0
        };
    }

    private ConflictPolicy SelectedConflict()
        => Enum.TryParse((ConflictPolicyBox.SelectedItem as ComboBoxItem)?.Tag as string, out ConflictPolicy policy)
            ? policy
            : ConflictPolicy.Ask;

    /// <summary>
    /// Reads an optional override NumberBox. Blank (NaN) gives 0, and other values use Math.Round's
    /// default to-even rounding, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int Number(NumberBox box)
        => double.IsNaN(box.Value) ? 0 : (int)Math.Round(box.Value);

    /// <summary>
    /// Replaces the port only when it is blank, zero or equal to the previous protocol's default. A
    /// port the user typed, such as 2222, survives the switch. The PortBox check covers selection
    /// events that can fire while InitializeComponent is still creating elements.
    /// </summary>
    private void ProtocolBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = SelectedProtocol();
        if (PortBox is not null)
        {
            // Here the value is truncated rather than rounded, so a fractional port like 21.4
            // still compares equal to a default of 21.
            var currentPort = double.IsNaN(PortBox.Value) ? 0 : (int)PortBox.Value;
            var oldDefault = _lastProtocol.DefaultPort();
            if (currentPort == 0 || currentPort == oldDefault)
            {
                PortBox.Value = selected.DefaultPort();
            }
        }
        _lastProtocol = selected;
        UpdateConditionalVisibility();
    }

    /// <summary>
    /// Same port rule as the protocol handler. Switching between implicit FTPS and FTPES changes
    /// the protocol, and so may change the default port.
    /// </summary>
    private void FtpsModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = SelectedProtocol();
        if (PortBox is not null)
        {
            var currentPort = double.IsNaN(PortBox.Value) ? 0 : (int)PortBox.Value;
            var oldDefault = _lastProtocol.DefaultPort();
            if (currentPort == 0 || currentPort == oldDefault)
            {
                PortBox.Value = selected.DefaultPort();
            }
        }
        _lastProtocol = selected;
        UpdateConditionalVisibility();
    }

    private void AuthBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateConditionalVisibility();

    private void ProxyKindBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateConditionalVisibility();

    private void HostBox_TextChanged(object sender, TextChangedEventArgs e)
        => HostErrorText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Shows or hides panels for the current protocol, login method and proxy. The early return
    /// covers calls made before the named elements exist, when selection events fire during
    /// InitializeComponent.
    /// </summary>
    private void UpdateConditionalVisibility()
    {
        if (PasswordPanel is null || KeyPanel is null || ScpNote is null || ProxyPanel is null)
        {
            return;
        }

        var protocol = SelectedProtocol();
        var ssh = protocol.UsesSsh();
        var scp = protocol == ProtocolKind.Scp;
        var ftps = protocol is ProtocolKind.FtpsExplicit or ProtocolKind.FtpsImplicit;
        var auth = SelectedAuth();
        var privateKey = ssh && auth == AuthenticationMethod.PrivateKey;
        // Keyboard-interactive and agent logins may still use a typed password. For these methods
        // the hint below replaces the new-site or existing-site wording.
        var passwordMaybe = ssh && auth is AuthenticationMethod.KeyboardInteractive or AuthenticationMethod.Agent;
        FtpsModePanel.Visibility = ftps ? Visibility.Visible : Visibility.Collapsed;
        ScpNote.IsOpen = scp;
        KeyboardInteractiveNote.IsOpen = ssh && auth == AuthenticationMethod.KeyboardInteractive;
        AgentNote.IsOpen = ssh && auth == AuthenticationMethod.Agent;
        AuthPanel.Visibility = ssh ? Visibility.Visible : Visibility.Collapsed;
        // The password panel is hidden only for SSH private-key login. Non-SSH protocols always
        // show it.
        PasswordPanel.Visibility = privateKey ? Visibility.Collapsed : Visibility.Visible;
        KeyPanel.Visibility = privateKey ? Visibility.Visible : Visibility.Collapsed;
        ValidateCertificateToggle.Visibility = ftps ? Visibility.Visible : Visibility.Collapsed;
        ClientCertificatePanel.Visibility = ftps ? Visibility.Visible : Visibility.Collapsed;
        // Passive mode is an FTP setting, so it is disabled rather than hidden for SSH protocols
        // and keeps its stored value.
        PassiveToggle.IsEnabled = !ssh;
        var proxy = SelectedProxyKind();
        // Host and login fields are shown only for HTTP CONNECT and FTP-site proxies. No proxy or
        // SOCKS5 keeps the panel collapsed.
        ProxyPanel.Visibility = proxy is ProxyKind.HttpConnect or ProxyKind.FtpSite
            ? Visibility.Visible : Visibility.Collapsed;

        if (passwordMaybe)
        {
            PasswordLabel.Text = "Password (optional; offered for password prompts)";
            PasswordBoxControl.PlaceholderText = "Leave blank to type it during the connection";
            PasswordVisibleBox.PlaceholderText = PasswordBoxControl.PlaceholderText;
        }
        else
        {
            UpdatePasswordHint(_isExistingSite);
        }
    }

    /// <summary>
    /// Swaps between the masked box and a plain text box. The current text is copied into whichever
    /// box becomes visible, and the button's accessible name and tooltip are updated to describe
    /// the next action.
    /// </summary>
    private void PasswordReveal_Click(object sender, RoutedEventArgs e)
    {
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

    /// <summary>
    /// Builds and validates the profile through TryBuildResult, which also sets Result and shows
    /// any validation errors. It then connects with that profile and lists its start folder. Any
    /// exception becomes an error bar with the exception's message, and the finally block always
    /// restores the button and progress ring.
    /// </summary>
    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        if (_testing)
        {
            return;
        }
        if (!TryBuildResult(out string? saveError) || Result is null)
        {
            return;
        }

        var services = App.Services;
        if (services is null)
        {
            return;
        }

        var candidate = Result.Site;
        // A nameless profile is given its host as the name for the connection attempt.
        if (string.IsNullOrWhiteSpace(candidate.Name))
        {
            candidate.Name = candidate.Host;
        }

        // Encrypt a transient copy so the existing site's secrets are not modified by merely testing.
        string? password = Result.Password;
        string? passphrase = Result.Passphrase;
        string? proxyPassword = Result.ProxyPassword;
        string? certificatePassword = Result.ClientCertificatePassword;
        // Only secrets typed in this session are protected onto the profile. A blank box leaves
        // whatever protected value the clone already carried, so a saved password can still be
        // used for the test.
        if (password is not null)
        {
            candidate.ProtectedPassword = services.Vault.Protect(password);
        }
        if (passphrase is not null)
        {
            candidate.ProtectedKeyPassphrase = services.Vault.Protect(passphrase);
        }
        if (proxyPassword is not null)
        {
            candidate.ProtectedProxyPassword = services.Vault.Protect(proxyPassword);
        }
        if (certificatePassword is not null)
        {
            candidate.ProtectedClientCertificatePassword = services.Vault.Protect(certificatePassword);
        }

        // The busy flag and disabled button are set only after validation and secret handling
        // succeed. The early returns above therefore never leave the button disabled.
        _testing = true;
        TestConnectionButton.IsEnabled = false;
        TestProgress.IsActive = true;
        TestProgress.Visibility = Visibility.Visible;
        TestBar.IsOpen = false;

        try
        {
            Core.Abstractions.IRemoteFileSystem remote = services.Factory.Create(candidate);
            // await using disposes the connection whether the test succeeds or throws.
            await using (remote)
            {
                await remote.ConnectAsync();
                var initialPath = string.IsNullOrWhiteSpace(candidate.InitialRemotePath)
                    ? "/"
                    : candidate.InitialRemotePath;
                // "~" is resolved only after ConnectAsync, using the server-reported working
                // directory. The success message then shows the real path.
                if (initialPath == "~")
                {
                    initialPath = remote.WorkingDirectory;
                }
                // The listing result is discarded. Completing the call without an exception is the
                // proof that login and folder access work.
                _ = await remote.ListAsync(initialPath);
                TestBar.Severity = InfoBarSeverity.Success;
                TestBar.Title = "Connection successful";
                TestBar.Message = $"Connected to {candidate.Host}:{candidate.Port} and listed {initialPath}.";
                TestBar.IsOpen = true;
            }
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

    /// <summary>
    /// Cancelling the picker or getting an empty path leaves the current key path unchanged.
    /// </summary>
    private async void BrowseKey_Click(object sender, RoutedEventArgs e)
    {
        var path = await FilePickers.PickFileAsync(null);
        if (!string.IsNullOrWhiteSpace(path))
        {
            KeyPathBox.Text = path;
        }
    }

    private async void BrowseClientCertificate_Click(object sender, RoutedEventArgs e)
    {
        var path = await FilePickers.PickFileAsync(null);
        if (!string.IsNullOrWhiteSpace(path))
        {
            ClientCertificatePathBox.Text = path;
        }
    }

    /// <summary>
    /// Clears both the certificate path and its password so no password is saved for a certificate
    /// that is no longer set.
    /// </summary>
    private void ClearClientCertificate_Click(object sender, RoutedEventArgs e)
    {
        ClientCertificatePathBox.Text = string.Empty;
        ClientCertificatePasswordBox.Password = string.Empty;
    }

    private async void BrowseLocalStart_Click(object sender, RoutedEventArgs e)
    {
        var path = await FilePickers.PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(path))
        {
            LocalStartPathBox.Text = path;
        }
    }
}

/// <summary>
/// Output of a successful edit. Each secret is null unless the user typed a new value, and the
/// caller decides how to store it.
/// </summary>
public sealed class SiteEditorResult
{
    public required SiteProfile Site { get; init; }

    public string? Password { get; init; }

    public string? Passphrase { get; init; }

    public string? ProxyPassword { get; init; }

    public string? ClientCertificatePassword { get; init; }
}
