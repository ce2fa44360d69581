namespace UnderFTP.Core.Abstractions;

/// <summary>One question of a keyboard-interactive round; Echo is false for secrets.</summary>
public sealed record SshKeyboardInteractiveQuestion(string Request, bool Echo, string? SuggestedValue = null);

/// <summary>A keyboard-interactive round sent by an SSH server during login.</summary>
public sealed record SshKeyboardInteractiveChallenge(
    string Host,
    int Port,
    string Username,
    string? Instruction,
    IReadOnlyList<SshKeyboardInteractiveQuestion> Questions);

/// <summary>
/// Asks the user to answer a keyboard-interactive round; the answers line up by index with the
/// questions.
/// </summary>
public interface ISshKeyboardInteractivePrompt
{
    Task<IReadOnlyList<string>> PromptAsync(SshKeyboardInteractiveChallenge challenge, CancellationToken cancellationToken = default);
}
