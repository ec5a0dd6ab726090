/*
 * Validates a user-entered server URL, derives the hub address from it, and stores or reads the
 * URL through MAUI Preferences.
 */
using Microsoft.Maui.Storage;
using PttVox.Contracts;
namespace PttVox.Client;

internal sealed record ClientProfile(Uri Server)
{
    public const string DefaultServerUrl = "https://voice.example/pttvox";
    private const string EndpointPreference = "pttvox.endpoint";
    public Uri HubUri => new(Server.AbsoluteUri.TrimEnd('/') + VoiceProtocol.Endpoint, UriKind.Absolute);

    public static bool TryCreate(string? server, out ClientProfile? profile, out string error)
    {
        profile = null;
        error = "Enter a server URL that starts with https://.";
        // Null, relative or non-https input fails, as does input with no host, user info, a query
        // or a fragment. Surrounding whitespace is trimmed first.
        if (!Uri.TryCreate(server?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0 ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            return false;
        profile = new ClientProfile(uri);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Falls back to DefaultServerUrl when nothing is stored. The stored string is returned without
    /// validation.
    /// </summary>
    public static string Read() =>
        Preferences.Default.Get(EndpointPreference, DefaultServerUrl);

    public void Remember() => Preferences.Default.Set(EndpointPreference, Server.AbsoluteUri);
}
