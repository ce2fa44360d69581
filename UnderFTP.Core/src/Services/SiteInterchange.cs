/*
 * Site import and export. Two formats: UnderFTP JSON, which carries every field of the saved
 * profiles with their secrets still in protected form, and the site manager XML of FileZilla,
 * which carries host, port, protocol, login, folder and remote path (passwords are read when the
 * file holds them and never written).
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>A site read from a file; Password is plain text when the file held one.</summary>
public sealed record SiteInterchangeEntry(SiteProfile Site, string? Password);

/// <summary>
/// Format holds one of the two labels below; the JSON path always returns an empty Warnings list,
/// so warnings only come from reading saved passwords in XML.
/// </summary>
public sealed record SiteInterchangeResult(string Format, IReadOnlyList<SiteInterchangeEntry> Entries, IReadOnlyList<string> Warnings);

/// <summary>A site ready to save, with the warning its import gave, if any.</summary>
public sealed record SiteInterchangeItem(SiteProfile Site, string? Warning);

/// <summary>
/// Import runs Parse and then Materialize: Parse only reads the file, and Materialize prepares
/// copies for saving. Export goes the other way through BuildUnderFtpJson or BuildFileZillaXml.
/// </summary>
public static class SiteInterchange
{
    private const string JsonFormat = "UnderFTP JSON";
    private const string XmlFormat = "FileZilla XML";
    /// <summary>
    /// Used for reading as well as writing; apart from indentation these are the serializer
    /// defaults, so property names in a file must match exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Reads either format; the contents decide, the file name only names it in warnings.</summary>
    public static SiteInterchangeResult Parse(string fileName, string contents)
    {
        // Null contents count as empty. A byte order mark and leading whitespace are dropped so
        // that an XML file starting with them is still recognised. Empty text falls through to the
        // JSON reader, which throws.
        var text = (contents ?? string.Empty).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        // Only a leading '<' picks XML; everything else is tried as JSON.
        if (text.StartsWith('<'))
        {
            return ParseXml(fileName, text);
        }

        try
        {
            // A JSON null literal gives a null document, and a missing or null Sites list gives no
            // sites; both end up as zero entries.
            var document = JsonSerializer.Deserialize<UnderFtpSites>(text, JsonOptions);
            // JSON entries carry no plain password; any secrets stay inside the profile in the
            // protected form they were exported in.
            var entries = (document?.Sites ?? []).Select(site => new SiteInterchangeEntry(site, null)).ToList();
            return new SiteInterchangeResult(JsonFormat, entries, []);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"'{fileName}' is neither an UnderFTP JSON nor a FileZilla XML site file: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Gives each site a new identity and a name that no existing site has, and protects a plain
    /// password read from the file.
    /// </summary>
    public static IReadOnlyList<SiteInterchangeItem> Materialize(SiteInterchangeResult result, IEnumerable<string> existingNames, Func<string, string> protect)
    {
        // Seeded with the current names and extended with each import, so a clash with an existing
        // site or with an earlier entry of the same file is caught; case is ignored, so 'Web' and
        // 'web' clash.
        var taken = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        var items = new List<SiteInterchangeItem>();
        foreach (var entry in result.Entries)
        {
            var site = entry.Site.Clone();
            // A fresh id, so saving through an INSERT OR REPLACE keyed on id adds a site instead
            // of replacing one that shares the exported id.
            site.Id = Guid.NewGuid();
            site.CreatedUtc = site.ModifiedUtc = DateTime.UtcNow;
            // A blank name falls back to the host; if both are blank, the empty name still goes
            // through the uniqueness loop.
            var name = string.IsNullOrWhiteSpace(site.Name) ? site.Host : site.Name.Trim();
            var unique = name;
            // Add returns false when the name is taken. With 'Web' and 'Web (2)' taken, 'Web'
            // fails, 'Web (2)' fails, and 'Web (3)' is added and kept.
            for (var number = 2; !taken.Add(unique); number++)
            {
                unique = $"{name} ({number})";
            }

            site.Name = unique;
            // Only XML entries can bring a plain password; an empty one is skipped, and
            // ProtectedPassword keeps whatever the profile already had.
            if (!string.IsNullOrEmpty(entry.Password))
            {
                site.ProtectedPassword = protect(entry.Password);
            }

            items.Add(new SiteInterchangeItem(site, unique == name ? null : $"'{name}' already exists and was imported as '{unique}'."));
        }

        return items;
    }

    /// <summary>
    /// Writes every profile as it stands, protected secrets included, inside a wrapper with Format
    /// and Version; to leave the secrets out, pass copies made with WithoutSecrets.
    /// </summary>
    public static string BuildUnderFtpJson(IEnumerable<SiteProfile> sites)
        => JsonSerializer.Serialize(new UnderFtpSites { Sites = sites.ToList() }, JsonOptions);

    public static string BuildFileZillaXml(IEnumerable<SiteProfile> sites)
    {
        var servers = new XElement("Servers");
        // Sites with no group go straight into Servers. Each named group becomes one Folder whose
        // text is the whole group name, so 'Work/Web' is written as a single folder, not as nested
        // ones.
        foreach (var group in sites.GroupBy(site => string.IsNullOrWhiteSpace(site.GroupName) ? string.Empty : site.GroupName))
        {
            var parent = servers;
            if (group.Key.Length > 0)
            {
                parent = new XElement("Folder", new XAttribute("expanded", "1"), group.Key);
                servers.Add(parent);
            }

            foreach (var site in group)
            {
                // These codes reverse ReadServer's mapping, except that SCP shares SFTP's code and
                // so reads back as SFTP, and plain FTP is written as 6, which ReadServer's default
                // arm reads back as FTP.
                var protocol = site.Protocol switch
                {
                    ProtocolKind.Sftp or ProtocolKind.Scp => 1,
                    ProtocolKind.FtpsImplicit => 3,
                    ProtocolKind.FtpsExplicit => 4,
                    _ => 6,
                };
                // Key and keyboard-interactive logins have their own codes, which ReadServer maps
                // back; any other method is written as 2 with a user name and 0 without, and both
                // read back as the default method.
                var logon = site.AuthMethod switch
                {
                    AuthenticationMethod.PrivateKey => 5,
                    AuthenticationMethod.KeyboardInteractive => 3,
                    _ => string.IsNullOrWhiteSpace(site.Username) ? 0 : 2,
                };
                // No Pass element is written, so exported XML never holds a password.
                var server = new XElement("Server",
                    new XElement("Host", site.Host),
                    new XElement("Port", site.Port),
                    new XElement("Protocol", protocol),
                    new XElement("Type", 0),
                    new XElement("User", site.Username),
                    new XElement("Logontype", logon),
                    new XElement("PasvMode", site.Passive ? "MODE_PASSIVE" : "MODE_ACTIVE"),
                    new XElement("Comments", site.Notes),
                    new XElement("RemoteDir", EncodeRemoteDir(site.InitialRemotePath)),
                    new XElement("LocalDir", site.LocalStartPath));
                // Keyfile is written only when a path is set; on import, its presence alone
                // selects key authentication.
                if (!string.IsNullOrWhiteSpace(site.PrivateKeyPath))
                {
                    server.Add(new XElement("Keyfile", site.PrivateKeyPath));
                }

                // The name is the element's own text in this format, after its child elements.
                server.Add(site.Name);
                parent.Add(server);
            }
        }

        // Servers sits under the FileZilla3 root, where ParseXml looks for it.
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement("FileZilla3", servers)).ToString();
    }

    /// <summary>
    /// Malformed XML and a root without a Servers child both become InvalidDataException naming the
    /// file; otherwise the local Walk fills the entries and warnings that the result returns.
    /// </summary>
    private static SiteInterchangeResult ParseXml(string fileName, string text)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(text);
        }
        catch (System.Xml.XmlException exception)
        {
            throw new InvalidDataException($"'{fileName}' is not a readable XML site file: {exception.Message}", exception);
        }

        var entries = new List<SiteInterchangeEntry>();
        var warnings = new List<string>();
        var servers = document.Root?.Element("Servers")
            ?? throw new InvalidDataException($"'{fileName}' has no <Servers> list of sites.");
        Walk(servers, string.Empty);
        return new SiteInterchangeResult(XmlFormat, entries, warnings);

        // Recurses through folders, joining names with '/': a Folder 'Work' holding a Folder 'Web'
        // gives its sites the group 'Work/Web'. Elements other than Folder and Server are skipped
        // along with their contents.
        void Walk(XElement folder, string group)
        {
            foreach (var child in folder.Elements())
            {
                if (child.Name == "Folder")
                {
                    // A folder's name is its first non-blank direct text node; an unnamed
                    // top-level folder leaves the group empty, while an unnamed nested one adds a
                    // trailing '/'.
                    var name = child.Nodes().OfType<XText>().Select(t => t.Value.Trim()).FirstOrDefault(t => t.Length > 0) ?? string.Empty;
                    Walk(child, group.Length == 0 ? name : group + "/" + name);
                }
                else if (child.Name == "Server")
                {
                    entries.Add(ReadServer(child, group, warnings));
                }
            }
        }
    }

    private static SiteInterchangeEntry ReadServer(XElement server, string group, List<string> warnings)
    {
        string Value(string name) => server.Element(name)?.Value.Trim() ?? string.Empty;
        // The name is the last non-blank direct text node, which is where BuildFileZillaXml writes
        // it; without one, a Name child element is used, or an empty string if that is missing
        // too.
        var name = server.Nodes().OfType<XText>().Select(t => t.Value.Trim()).LastOrDefault(t => t.Length > 0) ?? Value("Name");
        // Missing or unknown codes, including the 6 that export writes for plain FTP, give FTP.
        var protocol = Value("Protocol") switch
        {
            "1" => ProtocolKind.Sftp,
            "3" => ProtocolKind.FtpsImplicit,
            "4" => ProtocolKind.FtpsExplicit,
            _ => ProtocolKind.Ftp,
        };
        // An empty group gets a new profile's default group. The port is kept only within 1 to
        // 65535, so a missing port on an SFTP entry gives 22. Passive stays on unless PasvMode is
        // exactly MODE_ACTIVE.
        var site = new SiteProfile
        {
            Name = name,
            GroupName = group.Length == 0 ? new SiteProfile().GroupName : group,
            Protocol = protocol,
            Host = Value("Host"),
            Port = int.TryParse(Value("Port"), out var port) && port is > 0 and < 65536 ? port : protocol.DefaultPort(),
            Username = Value("User"),
            Passive = Value("PasvMode") != "MODE_ACTIVE",
            Notes = Value("Comments"),
            InitialRemotePath = DecodeRemoteDir(Value("RemoteDir")),
            LocalStartPath = Value("LocalDir"),
        };
        // A key file forces key authentication whatever Logontype says; otherwise Logontype 3
        // gives keyboard-interactive, and anything else keeps the default method.
        if (Value("Logontype") == "5" || Value("Keyfile").Length > 0)
        {
            site.AuthMethod = AuthenticationMethod.PrivateKey;
            site.PrivateKeyPath = Value("Keyfile");
        }
        else if (Value("Logontype") == "3")
        {
            site.AuthMethod = AuthenticationMethod.KeyboardInteractive;
        }

        string? password = null;
        var pass = server.Element("Pass");
        if (pass is not null && pass.Value.Length > 0)
        {
            if ((string?)pass.Attribute("encoding") == "base64")
            {
                // Base64 text is decoded as UTF-8; invalid Base64 adds a warning and leaves the
                // password null, but the site is still imported.
                try { password = Encoding.UTF8.GetString(Convert.FromBase64String(pass.Value.Trim())); }
                catch (FormatException) { warnings.Add($"The saved password of '{name}' could not be read and was left out."); }
            }
            else if (pass.Attribute("encoding") is null)
            {
                // Without an encoding attribute, the untrimmed text is the password.
                password = pass.Value;
            }
            else
            {
                warnings.Add($"The saved password of '{name}' is encrypted by the other program and was left out.");
            }
        }

        return new SiteInterchangeEntry(site, password);
    }

    /// <summary>The format writes "1 0 3 var 3 www" for /var/www: a type, a prefix length, then each segment by length.</summary>
    private static string DecodeRemoteDir(string value)
    {
        var parts = value.Split(' ');
        // A value not starting with type '1' plus a second field is used as written, such as a
        // plain '/home'; a blank value becomes '/'.
        if (parts.Length < 2 || parts[0] != "1")
        {
            return string.IsNullOrWhiteSpace(value) ? "/" : value;
        }

        var segments = new List<string>();
        // Drops the type and the prefix length, which is not used, and rejoins the rest so that a
        // segment containing spaces is still read by its length.
        var rest = string.Join(' ', parts.Skip(2));
        while (rest.Length > 0)
        {
            var space = rest.IndexOf(' ');
            // Stops at a field that is not a length, or at a length that runs past the end;
            // segments read so far are kept. For '3 var 3 www', the first pass takes 'var' and
            // leaves '3 www'.
            if (space <= 0 || !int.TryParse(rest[..space], out var length) || space + 1 + length > rest.Length)
            {
                break;
            }

            segments.Add(rest.Substring(space + 1, length));
            rest = rest[(space + 1 + length)..].TrimStart(' ');
        }

        return "/" + string.Join('/', segments);
    }

    private static string EncodeRemoteDir(string path)
    {
        // A blank path is read as '/'. When no segments remain, the result is empty, which
        // DecodeRemoteDir reads back as '/'.
        var segments = RemotePath.Normalize(string.IsNullOrWhiteSpace(path) ? "/" : path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length == 0 ? string.Empty : "1 0 " + string.Join(' ', segments.Select(s => $"{s.Length} {s}"));
    }

    /// <summary>
    /// Parse reads only Sites, so Format and Version are written on export but not checked on
    /// import.
    /// </summary>
    private sealed class UnderFtpSites
    {
        public string Format { get; set; } = JsonFormat;
        public int Version { get; set; } = 1;
        public List<SiteProfile> Sites { get; set; } = [];
    }
}
