/*
 * Shared SSH setup helpers. BuildAuthenticationMethods turns a site's chosen login method into
 * SSH.NET authentication methods. CreateConnectionInfo wraps a methods array like that one into
 * connection details, optionally routed through a proxy, with the given timeout.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace UnderFTP.Protocols;

internal static class SshConnectionSupport
{
    public static Renci.SshNet.AuthenticationMethod[] BuildAuthenticationMethods(
        SiteProfile site,
        string password,
        string? keyPassphrase,
        ISshKeyboardInteractivePrompt? prompt)
    {
        // Agent login uses only the keys from the agent key source; the password and passphrase
        // are not used.
        if (site.AuthMethod == UnderFTP.Core.Models.AuthenticationMethod.Agent)
        {
            return [new PrivateKeyAuthenticationMethod(site.Username, SshAgentSupport.CreateKeySource())];
        }

        if (site.AuthMethod == UnderFTP.Core.Models.AuthenticationMethod.KeyboardInteractive)
        {
            // The server's questions go to the prompt; without one the saved password answers
            // each secret question. Password authentication stays as the fallback.
            var interactive = new KeyboardInteractiveAuthenticationMethod(site.Username);
            interactive.AuthenticationPrompt += (_, e) =>
            {
                // Echoed questions get no suggestion, so without a prompt they are answered with
                // an empty string.
                var questions = e.Prompts
                    .Select(p => new SshKeyboardInteractiveQuestion(p.Request, p.IsEchoed, p.IsEchoed ? null : password))
                    .ToList();
                // The event handler is synchronous, so it blocks on the prompt's task until the
                // answers arrive.
                IReadOnlyList<string> answers = prompt is null
                    ? questions.Select(q => q.SuggestedValue ?? string.Empty).ToList()
                    : prompt.PromptAsync(new SshKeyboardInteractiveChallenge(
                        site.Host, site.Port, site.Username, e.Instruction, questions)).GetAwaiter().GetResult();
                // A cancelled prompt gives no answers and ends the login as failed.
                if (answers is null)
                {
                    throw new SshAuthenticationException("The keyboard-interactive login was cancelled.");
                }
                // Answers are matched to prompts by position; missing answers become empty strings
                // and extra ones are ignored. Example: three prompts with two answers leave the
                // third empty.
                var index = 0;
                foreach (var question in e.Prompts)
                {
                    question.Response = index < answers.Count ? answers[index] : string.Empty;
                    index++;
                }
            };
            // Password authentication is returned alongside and uses the same saved password.
            return [interactive, new PasswordAuthenticationMethod(site.Username, password)];
        }

        if (site.AuthMethod == UnderFTP.Core.Models.AuthenticationMethod.PrivateKey)
        {
            // A missing key path and a missing key file fail with different exception types before
            // any connection attempt.
            if (string.IsNullOrWhiteSpace(site.PrivateKeyPath))
            {
                throw new InvalidOperationException("No SSH private key was configured for this site.");
            }

            if (!File.Exists(site.PrivateKeyPath))
            {
                throw new FileNotFoundException("The SSH private key file could not be found.", site.PrivateKeyPath);
            }

            // An empty passphrase counts as none, so an unencrypted key file loads without one.
            PrivateKeyFile key = string.IsNullOrEmpty(keyPassphrase)
                ? new PrivateKeyFile(site.PrivateKeyPath)
                : new PrivateKeyFile(site.PrivateKeyPath, keyPassphrase);
            return [new PrivateKeyAuthenticationMethod(site.Username, key)];
        }

        // Any other choice, including plain password, offers only password authentication.
        return
        [
            new PasswordAuthenticationMethod(site.Username, password),
        ];
    }

    public static ConnectionInfo CreateConnectionInfo(
        SiteProfile site,
        Renci.SshNet.AuthenticationMethod[] methods,
        int timeoutSeconds,
        ProxyConfiguration? proxy)
    {
        ConnectionInfo info;
        // A null or disabled proxy means a direct connection.
        if (proxy is { IsEnabled: true })
        {
            // Only SOCKS4, SOCKS5 and HTTP CONNECT map to SSH.NET proxy types; any other enabled
            // kind throws NotSupportedException.
            var type = proxy.Kind switch
            {
                ProxyKind.Socks4 => ProxyTypes.Socks4,
                ProxyKind.Socks5 => ProxyTypes.Socks5,
                ProxyKind.HttpConnect => ProxyTypes.Http,
                _ => throw new NotSupportedException($"{proxy.Kind} proxies cannot carry SSH connections."),
            };
            // Missing proxy credentials are passed as empty strings.
            info = new ConnectionInfo(site.Host, site.Port, site.Username, type, proxy.Host, proxy.Port,
                proxy.Username ?? string.Empty, proxy.Password ?? string.Empty, methods);
        }
        else
        {
            info = new ConnectionInfo(site.Host, site.Port, site.Username, methods);
        }

        // Set after either constructor, so direct and proxied connections share the same timeout;
        // the channel close timeout is fixed at 5 seconds.
        info.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        info.ChannelCloseTimeout = TimeSpan.FromSeconds(5);
        return info;
    }
}
