using UnderFTP.Core.Models;

namespace UnderFTP.App.Services;

/// <summary>
/// The dialogs that view models and services ask the user through; DialogService shows them.
/// </summary>
public interface IUserInteraction
{
    Task ShowMessageAsync(string title, string message, string closeText = "OK");
    Task<bool> ConfirmAsync(string title, string message, string primaryText = "Continue", string closeText = "Cancel", bool destructive = false);
    Task<string?> PromptTextAsync(string title, string label, string initialValue, string? placeholder, string primaryText = "OK");
    Task<bool> ConfirmOverwriteAsync(string target, int existingCount);
    Task<bool> ShowSshHostKeyPromptAsync(SshHostKeyInfo info);
    Task<bool> ShowCertificatePromptAsync(FtpsCertificateInfo info);
}
