using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;

namespace UnderFTP.App.ViewModels;

/// <summary>A saved site row in the sidebar.</summary>
public sealed class SiteItemViewModel
{
    public SiteItemViewModel(SiteProfile site) => Site = site;

    public SiteProfile Site { get; }
    public string Name => Site.Name;
    /// <summary>
    /// Built from the protocol's short name and the endpoint, joined by a middle dot, so the row
    /// reads like "SFTP · host:22".
    /// </summary>
    public string Subtitle => $"{Site.Protocol.ShortName()} · {Site.Endpoint}";
    public string GroupName => Site.GroupName;

    /// <summary>Icon glyph for the protocol.</summary>
    public string Glyph => Format.ProtocolGlyph(Site.Protocol);

    /// <summary>Short protocol badge.</summary>
    public string Badge => Site.Protocol.ShortName();

    /// <summary>Avatar initials derived from the site name.</summary>
    public string Initials => Format.Initials(Site.Name);

    public bool IsSecure => Site.Protocol.IsSecure();

    /// <summary>
    /// Returns the name so anything that falls back to ToString, such as a plain list or combo box,
    /// shows the site name.
    /// </summary>
    public override string ToString() => Name;
}
